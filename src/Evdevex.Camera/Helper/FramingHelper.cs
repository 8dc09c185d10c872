using OpenCvSharp;

namespace Evdevex.Camera.Helper
{
    /// <summary>
    /// 框选文档：找出画面中最大的四边形，裁剪并拉正
    /// </summary>
    public static class FramingHelper
    {
        /// <summary>
        /// 返回新的 Mat；未找到文档时返回与输入同尺寸的副本
        /// </summary>
        public static Mat FindROI(Mat src)
        {
            using var gray = new Mat();
            using var edges = new Mat();
            // Four channels are treated as BGRA and three as BGR. Any other count is taken as
            // already grey and copied unchanged.
            var code = src.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : src.Channels() == 3 ? ColorConversionCodes.BGR2GRAY : (ColorConversionCodes?)null;
            if (code != null)
            {
                Cv2.CvtColor(src, gray, code.Value);
            }
            else
            {
                src.CopyTo(gray);
            }
            Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);
            Cv2.Canny(gray, edges, 50, 150);
            Cv2.Dilate(edges, edges, null);
            Cv2.FindContours(edges, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            Point[] document = null;
            // A quad must cover more than 5% of the frame; for 1920×1080 that is an area above
            // 103680. The threshold is raised to each accepted area, so the largest convex quad
            // wins.
            double maxArea = src.Width * src.Height * 0.05;
            foreach (var contour in contours)
            {
                // The tolerance is 2% of the closed perimeter, so an outline 400 px long is
                // simplified with an 8 px tolerance.
                var approx = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * 0.02, true);
                var area = Cv2.ContourArea(approx);
                if (approx.Length == 4 && area > maxArea && Cv2.IsContourConvex(approx))
                {
                    maxArea = area;
                    document = approx;
                }
            }
            if (document == null)
            {
                return src.Clone();
            }

            // 角点排序：左上、右上、右下、左下
            var bySum = document.OrderBy(p => p.X + p.Y).ToArray();
            // The smallest X+Y is top-left and the largest is bottom-right. The smallest Y−X is
            // top-right and the largest is bottom-left.
            var byDifference = document.OrderBy(p => p.Y - p.X).ToArray();
            var corners = new Point2f[] { bySum[0], byDifference[0], bySum[3], byDifference[3] };
            // Each side takes the longer of its two opposite edges, so the output never shrinks
            // the longer edge.
            var width = (float)Math.Max(corners[0].DistanceTo(corners[1]), corners[3].DistanceTo(corners[2]));
            var height = (float)Math.Max(corners[0].DistanceTo(corners[3]), corners[1].DistanceTo(corners[2]));
            var target = new[] { new Point2f(0, 0), new Point2f(width - 1, 0), new Point2f(width - 1, height - 1), new Point2f(0, height - 1) };

            using var transform = Cv2.GetPerspectiveTransform(corners, target);
            var roi = new Mat();
            Cv2.WarpPerspective(src, roi, transform, new Size(width, height));
            return roi;
        }
    }
}
