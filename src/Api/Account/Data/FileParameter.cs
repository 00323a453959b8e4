/*
 * Wraps a file's bytes with an optional name and content type. The shorter constructors chain to
 * the three-argument one and pass null for whatever they omit.
 */
namespace LorraRex.Api.Account.Data
{
    class FileParameter
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public FileParameter(byte[] file) : this(file, null)
        {
        }

        public FileParameter(byte[] file, string filename) : this(file, filename, null)
        {
        }

        public FileParameter(byte[] file, string filename, string contenttype)
        {
            File = file;
            FileName = filename;
            ContentType = contenttype;
        }
    }
}
