namespace FxBoltAppClient.ViewModel
{
    /// <summary>
    /// The app's view model: the state of the link to the server.
    /// </summary>
    public class RockyModel
    {
        public MainModel mainModel = new MainModel();
    }

    public class MainModel
    {
        public bool serverAlive = false;
        public bool socketAuthorized = false;
    }
}
