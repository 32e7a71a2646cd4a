namespace FileAnalysis.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Saves the settings. Mono writes a setting that was not set since it was loaded as
        /// empty, and a collection changed in place not at all, so each is set again first.
        /// </summary>
        public void SaveAll()
        {
            List_Apdu = List_Apdu;
            List_scriptFiles = List_scriptFiles;
            Install_ISD_Name = Install_ISD_Name;
            Install_Privilege = Install_Privilege;
            Save();
        }
    }
}
