/*
 * A StringWriter that reports UTF-8 as its encoding and ends lines with a bare line feed.
 */
using System.IO;
using System.Text;

namespace MideDex.UniConfig
{
    internal class UTF8StringWriter : StringWriter
    {
        public override string NewLine => "\n";
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
