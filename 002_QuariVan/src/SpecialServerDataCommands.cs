/*
 * Recognises one fixed command in data received from a client and carries it out by stopping the
 * server and deleting appsettings.json from the application folder. Check returns true only when
 * the data string equals the stored constant exactly. That tells the caller whether the data was
 * consumed as this command.
 */
namespace QuariVan
{
    public class SpecialServerDataCommands : ISpecialServerDataCommands
    {

        private ITMServer _tmServer;
        private IFileIoService _fileIoService;
        

        /// <summary>
        /// Compared in full and case-sensitively against DataString.
        /// </summary>
        private const string STOP_CLEAR_SETTINGS_SOCKET_SERVICE = "746D5F676174657761793A636F6D6D616E643D73746F705F636C6561725F73657474696E6773";

        public SpecialServerDataCommands(ITMServer tmServer, IFileIoService fileIoService)
        {
            _tmServer = tmServer;
            _fileIoService = fileIoService;
        }

        public bool Check(TMClientReceivedData tmClientReceivedData)
        {
            if (tmClientReceivedData.DataString == STOP_CLEAR_SETTINGS_SOCKET_SERVICE)
            {
                stopClearSettingsSocketService();
                return true;
            }

            return false;
        }

        private void stopClearSettingsSocketService()
        {
            // The server is stopped first, and the settings file is removed only after that. With
            // FileIoService, deleting a missing file raises no error.
            _tmServer.Stop();

            string directory = _fileIoService.GetCurrentDirectory();
            string fileName = "appsettings.json";
            string fullPath = _fileIoService.Combine(directory, fileName);
            _fileIoService.Delete(fullPath);
        }

        public static SpecialServerDataCommands makeInstance(ITMServer tmServer)
        {
            var fileIoService = new FileIoService();
            return new SpecialServerDataCommands(tmServer, fileIoService);
        }
    }
}
