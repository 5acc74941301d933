using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Alloantibody_Exchange_ETL_Helpers
{

    /// <summary>
    /// Holds the run settings taken from ETL/InputFiles/DI.xml, plus the shared Log and APIHelper.
    /// </summary>
    public class DependencyInjector
    {
        private string _connectionString;
         
        public string ConnectionString { 
            get { return _connectionString; }
            // Setting the connection string also resets DatabaseType and dummyQuery, so they
            // always follow the current string.
            set
            {
                _connectionString = value;
                SetDatabaseType();
            }
        }

        public string siteId { get; set; }
        public bool checkConnections { get; set; }
        public string PathToDI { get; set; }
        public string PathToCS { get; set; }
        public string logPath { get; set; }
        public APIHelper apiHelper { get; }
        /// <summary>
        /// Example: siteId "12" at 14:05 gives "12 2024-03-01 14:05"; it is rebuilt on every read,
        /// so it is never empty.
        /// </summary>
        public string testMessageContent { get { return siteId + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"); } }
        public string dummyQuery { get; set; }
        public string dbMessage { get; set; }
        public Log log { get; set; }
        public DatabaseType DatabaseType { get; set; }
        internal string ClientSecretUpdatePrefix { get { return "AE_ClientETLAppSettings"; } }
        public string ClientSecretFile { get { return "appsettings.json"; } }
        
        public DependencyInjector(bool requireXmlParameters = false)
        {
            // The path is relative to the working directory, not the exe folder, so a task with a
            // different start directory will not find it.
            PathToDI = "ETL/InputFiles/DI.xml";

            if (!File.Exists(PathToDI))
            {
                throw new Exception("The DI.xml file is not in the same directory as the program.");
            }

            // Without XML parameters, ConnectionString stays null until it is set, and using it
            // earlier throws.
            if (requireXmlParameters)
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(PathToDI);

                //defaults something to 1 this is something that needs to be overridden.
                siteId = "1";
                // siteId must come before connectionString; each tag must occur exactly once or an
                // exception is thrown.
                LoadPropFromXml(doc, "siteId");
                LoadPropFromXml(doc, "connectionString");

                SetDatabaseType();
            }

            logPath = "Log.txt";
            // log must be created after logPath is set, because Log copies the path in its
            // constructor.
            log = new(this);
            apiHelper = new();
        }

        /// <summary>
        /// This needs ConnectionString to already be set.
        /// </summary>
        private void SetDatabaseType()
        {
            // Any connection string without "Initial Catalog" is treated as Oracle, so a SQL
            // Server string using "Database=" would be misread as Oracle.
            if(ConnectionString.Contains("Initial Catalog"))
            {
                DatabaseType = DatabaseType.Microsoft;
                dummyQuery = "select 'Hello' COLUMN1, 'World' COLUMN2";
            }
            else
            {
                DatabaseType = DatabaseType.Oracle;
                // Oracle needs FROM dual for a constant select; both queries give the columns that
                // VerifyBBISConnect expects.
                dummyQuery = "select 'Hello' COLUMN1, 'World' COLUMN2 from dual";
            }
        }

        /// <summary>
        /// This loads a property from XML file used for ETL.
        /// </summary>
        /// <param name="doc">A reference to the document already loaded.</param>
        /// <param name="tagName">The name of the tag (or property) to be loaded into memory.</param>
        /// <exception cref="Exception">If the tag count for the given 'tagName' is not equal to 1 then we throw an exception (this can't be handled by callee).</exception>
        private void LoadPropFromXml(XmlDocument doc, string tagName)
        {
            var nodeList = doc.GetElementsByTagName(tagName);

            if (nodeList.Count == 1)
            {
                if(tagName == "connectionString")
                {
                    ConnectionString = nodeList[0].InnerText;
                }
                else if (tagName == "siteId")
                {
                    siteId = nodeList[0].InnerText;
                }
            }
            else
            {
                throw new Exception("The '" + tagName + "' parameter in the DI.xml file is not present.");
            }
        }

        /// <summary>
        /// Writes a property to the XML file with the path set in PathToDI.
        /// </summary>
        /// <param name="property">The tagName of the property.</param>
        /// <param name="value">The value of the property.</param>
        /// <returns>True or false depending on if the write succeeded or failed.</returns>
        public bool WritePropToXml(string property, string value)
        {
            DeletePropIfExists(property);

            try
            {
                XDocument xDocument = XDocument.Load(PathToDI);

                // Throws if the file has no DI element, which the catch turns into false.
                XElement? xRoot = xDocument.Descendants("DI").FirstOrDefault();

                if(xRoot != null)
                {
                    XElement xChild = new XElement(property, value);
                    xRoot.Add(xChild);
                }
                else
                {
                    throw new Exception();
                }
                xDocument.Save(PathToDI);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This deletes a property from the XML file (so WritePropToXml can be called subsequently).
        /// </summary>
        /// <param name="property">The tagName of the property to be deleted.</param>
        private void DeletePropIfExists(string property)
        {
            // Unlike WritePropToXml, a load or save failure here escapes to the caller.
            XDocument xDocument = XDocument.Load(PathToDI);
            
            XElement? xChild = xDocument.Descendants(property).FirstOrDefault();

            if(xChild != null)
            {
                xChild.Remove();
                xDocument.Save(PathToDI);
            }
        }
    }

    public enum DatabaseType
    {
        Oracle,
        Microsoft
    }
}
