/*
 * Holds shared session state (server address, current user, token and login flag) and raises
 * property-change notifications so that bound views update when these values change.
 */
using System.Configuration;
using Evdevex.WenApi.Models;

namespace Evdevex.WenApi
{
    public class Global : NotificationObject
    {
        private string _serverAddress;
        private User _user;
        private bool _isLogined;

        /// <summary>
        /// ServerAddress starts from the api_url app setting. WebApiClient reads it once, when it
        /// is constructed.
        /// </summary>
        public Global()
        {
            ServerAddress = ConfigurationManager.AppSettings["api_url"];
        }

        public string ServerAddress
        {
            get
            {
                return _serverAddress;
            }
            set
            {
                // The notification is raised only when the new value differs by !=, so assigning
                // the same value again is silent. User and IsLogined follow the same rule.
                if (_serverAddress != value)
                {
                    _serverAddress = value;
                    this.RaisePropertyChanged("ServerAddress");
                }
            }
        }

        public User User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    this.RaisePropertyChanged("User");
                }
            }
        }

        /// <summary>
        /// Token raises no change notification, unlike the other properties.
        /// </summary>
        public string Token { get; set; }

        public bool IsLogined
        {
            get { return _isLogined; }
            set
            {
                if (_isLogined != value)
                {
                    _isLogined = value;
                    this.RaisePropertyChanged("IsLogined");
                }
            }
        }
    }
}
