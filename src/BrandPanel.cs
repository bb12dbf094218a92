using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ReDUB {
public sealed class BrandPanel : Panel {
    readonly Image art = LoadArt("logo.png");

    public BrandPanel() { DoubleBuffered = true; BackgroundImage = art; BackgroundImageLayout = ImageLayout.Zoom; }
    /// <summary>
    /// A copy of the embedded image, so it outlives the resource stream; null when there is none.
    /// </summary>
    public static Image LoadArt(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReDUB." + name)) {
            if (stream == null) return null;
            using (var image = Image.FromStream(stream)) return new Bitmap(image);
        }
    }
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        if (disposing && art != null) art.Dispose();
    }
}
}
