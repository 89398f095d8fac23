// The code names System.Data.SQLite; the build uses Mono.Data.Sqlite, joined here by alias for
// the whole assembly.
global using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
global using SQLiteCommand = Mono.Data.Sqlite.SqliteCommand;
global using SQLiteParameter = Mono.Data.Sqlite.SqliteParameter;
global using SQLiteDataReader = Mono.Data.Sqlite.SqliteDataReader;
global using SQLiteDataAdapter = Mono.Data.Sqlite.SqliteDataAdapter;

namespace System.Data.SQLite
{
}
