-- Sample blood bank (BBIS) data for the SQL Server stand-in; start-stand-ins.sh loads it into
-- .data/bbis.db when that file is missing.
create table AntibodyScreen (SampleId integer primary key, Antibody text, Titer text);
insert into AntibodyScreen values (1, 'Anti-K', '1:32'), (2, 'Anti-E', null), (3, 'Anti-Fya', '1:8');
