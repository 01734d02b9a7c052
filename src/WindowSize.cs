using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfPath = System.Windows.Shapes.Path;

namespace CalnoTra.Launcher
{
    /// <summary>
    /// Plain width and height pair with no range checks; callers decide the units and valid values.
    /// </summary>
    internal struct WindowSize
    {
        internal double Width;
        internal double Height;
    }
}
