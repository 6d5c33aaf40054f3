// Stand-in for the label renderer library, which NuGet does not serve: it keeps the settings and
// assets it is given and splits the commands into labels, but draws nothing. It checks no licence.
using System;
using System.Collections.Generic;
using System.Text;

namespace Neodynamic.SDK.ZPLPrinter
{
    public enum RenderOutputFormat
    {
        PNG,
        JPG,
        PDF,
        GRF,
        PCX,
        EPL,
        FP,
        NV,
        BMP
    }

    public sealed class ZPLPrinter : IDisposable
    {
        private readonly Dictionary<string, string> fonts = new Dictionary<string, string>();
        private readonly Dictionary<string, string> graphics = new Dictionary<string, string>();

        public ZPLPrinter(string enginePath, string portName)
        {
        }

        public bool AntiAlias { get; set; }
        public float Dpi { get; set; }
        public bool ForceLabelHeight { get; set; }
        public bool ForceLabelWidth { get; set; }
        public string LabelBackColor { get; set; }
        public float LabelHeight { get; set; }
        public float LabelWidth { get; set; }
        public string RibbonColor { get; set; }
        public RenderOutputFormat RenderOutputFormat { get; set; }
        public int CompressionQuality { get; set; }

        public void AddFont(string name, string path)
        {
            fonts[name] = path;
        }

        public void AddGraphic(string name, string path)
        {
            graphics[name] = path;
        }

        /// <summary>
        /// One page for each label (^XA to ^XZ): the label's own commands in the given encoding.
        /// </summary>
        public List<byte[]> ProcessCommands(string commands, Encoding encoding, bool ignored)
        {
            List<byte[]> pages = new List<byte[]>();
            int start = commands.IndexOf("^XA", StringComparison.OrdinalIgnoreCase);
            while (start != -1)
            {
                int end = commands.IndexOf("^XZ", start, StringComparison.OrdinalIgnoreCase);
                if (end == -1)
                {
                    break;
                }
                pages.Add(encoding.GetBytes(commands.Substring(start, end + 3 - start)));
                start = commands.IndexOf("^XA", end + 3, StringComparison.OrdinalIgnoreCase);
            }
            return pages;
        }

        public void Dispose()
        {
            fonts.Clear();
            graphics.Clear();
        }
    }
}
