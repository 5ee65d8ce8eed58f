namespace Infrastructure.Common.Structs
{
    // The shape of ServicesLinks.json, the services' links deployed beside the app
    public class ServicesConfig
    {
        /// <summary>
        /// A link set here is taken before the environment variable.
        /// </summary>
        public string SHDAPI { get; set; }
        public string PMS2WEBAPI { get; set; }
        public string LOGSAPI { get; set; }
        public string SHORTURLAPI { get; set; }
        public string SEMPERAPI { get; set; }
    }
}
