/*
 * Holds one attachment's bytes, file name and MIME content type.
 */
using MimeKit;

namespace Util
{
    public class EmailAdjunto
    {
		public byte[] Adjunto { get; set; }
		public string NombreArchivo { get; set; }
		public ContentType ContentType { get; set; }
	}
}
