/*
 * Holds the mail server hosts and ports, the mailbox user, and the OAuth client and token values
 * that Email reads and updates.
 */
using System;

namespace Util
{
    public class EmailConfig
    {
        public String ServidorEntrante { get; set; }
        public String ServidorSaliente { get; set; }
        public int PuertoEntrante { get; set; }
        public int PuertoSaliente { get; set; }
        public bool SSLentrante { get; set; }
        public bool SSLsaliente { get; set; }
        public String UsuarioMail { get; set; }
        /// <summary>
        /// These token fields are overwritten with database values by getTokens and with new values
        /// after each refresh or re-authorization.
        /// </summary>
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
        public DateTime TokenTimestampUTC { get; set; }
	}
}
