using System;
using System.Collections.Generic;

namespace WebGateway
{
    [Serializable]
    public class WebServiceConfig
    {
        public int HttpPort { get; set; }
        public int SslPort { get; set; }
        public bool ForceSSL { get; set; }
        public string HomePath { get; set; }
        public List<WebServiceUser> Users { get; set; }

        public WebServiceConfig()
        {
            Users = new List<WebServiceUser>();
        }
    }

    /// <summary>
    /// A web user. Password holds WebUtility.GenerateHashString of the password; RoleId 1 is an
    /// administrator, 2 a user.
    /// </summary>
    [Serializable]
    public class WebServiceUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public int RoleId { get; set; }
    }
}
