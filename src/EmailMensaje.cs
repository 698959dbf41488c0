/*
 * Carries one mail message between Email and its callers, both for sending and for messages read
 * from the inbox.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace Util
{
    public class EmailMensaje
    {
		public MailAddress De { get; set; }
		public List<MailAddress> Para { get; set; }
		/// <summary>
		/// ResponderA, Mensaje_HTML and Adjuntos create and store an empty value the first time
		/// they are read, even after being set to null. Callers can therefore loop over them, or
		/// compare them, without null checks. Para has no such default and can be null.
		/// </summary>
		public List<MailAddress> ResponderA
		{
			get
			{
				if (_ResponderA == null)
					_ResponderA = new List<MailAddress>();
				return _ResponderA;
			}
			set
			{
				_ResponderA = value;
			}
		}

		public string Asunto { get; set; }
		public string Mensaje { get; set; }

		private string _Mensaje_HTML;
		public string Mensaje_HTML
		{
			get
			{
				if (_Mensaje_HTML == null)
					_Mensaje_HTML = string.Empty;
				return _Mensaje_HTML;
			}
			set
			{
				_Mensaje_HTML = value;
			}
		}
		private List<MailAddress> _ResponderA;
		private List<EmailAdjunto> _Adjuntos;
		public List<EmailAdjunto> Adjuntos
		{
			get
			{
				if (_Adjuntos == null)
					_Adjuntos = new List<EmailAdjunto>();
				return _Adjuntos;
			}
			set
			{
				_Adjuntos = value;
			}
		}
		public DateTime Fecha { get; set; }
	}
}
