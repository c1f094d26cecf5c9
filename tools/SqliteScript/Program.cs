// Makes a SQLite database from a SQL script: SqliteScript <script.sql> <database>
using System;
using System.IO;
using SQLitePCL;

Batteries_V2.Init();
var database = Path.GetFullPath(args[1]);
Directory.CreateDirectory(Path.GetDirectoryName(database));
File.Delete(database);
raw.sqlite3_open(database, out var db);
var result = raw.sqlite3_exec(db, File.ReadAllText(args[0]), null, null, out var error);
raw.sqlite3_close(db);
if (result != raw.SQLITE_OK)
{
    File.Delete(database);
    Console.Error.WriteLine($"{args[0]}: {error}");
    return 1;
}
return 0;
