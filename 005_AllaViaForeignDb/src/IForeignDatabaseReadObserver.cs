namespace AllaVia.ForeignDb;

/// <summary>
/// Hooks for watching each step of reading a staged database copy.
/// </summary>
internal interface IForeignDatabaseReadObserver
{
    void StageCreated(string stageDirectory);
    void AfterStagedCopy(string sourcePath);
    void SqliteOpening(string sqliteUri);
    void BeforeFinalSourceCheck(string sourcePath);
}
