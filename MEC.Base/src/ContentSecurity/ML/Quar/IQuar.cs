namespace ContentSecurity.ML.Quar
{
    /// <summary>The quarantine, served by the configuration server; commands by name.</summary>
    public interface IQuar
    {
        void ExecCommand(string command, object param1, object param2, out object result);
    }

    /// <summary>Result of the "quarinfo" command.</summary>
    public interface IQuarInfo
    {
        int GetNumberItems();
    }
}
