/*
 * A platform contract that turns a database file name into a path.
 */
namespace ObvaFen.Services.Interfaces
{
    public interface ISQLite
    {
        string GetDatabasePath(string filename);
    }
}
