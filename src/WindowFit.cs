/*
 * Computes a window size in scaled units that fits the work area inside a margin, keeps a fixed
 * 1586:940 aspect ratio, and is capped at 1180 wide.
 */
namespace CalnoTra.Launcher {
    internal static class WindowFit {
        internal static WindowSize ForWorkArea(double pixelWidth, double pixelHeight, double scale) {
            if (pixelWidth <= 0 || pixelHeight <= 0 ||
                scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) {
                throw new System.ArgumentOutOfRangeException("scale");
            }

            double width = pixelWidth / scale;
            double height = pixelHeight / scale;
            // E.g. 1920×1040 at scale 1: margin 18, width limits 1884 and about 1694, so width
            // 1180 and height about 699.
            double margin = System.Math.Min(18, System.Math.Min(width, height) / 20);
            double fitWidth = System.Math.Min(1180, System.Math.Min(width - 2 * margin,
                (height - 2 * margin) * 1586 / 940));
            return new WindowSize {
                Width = fitWidth,
                Height = fitWidth * 940 / 1586
            };
        }
    }
}
