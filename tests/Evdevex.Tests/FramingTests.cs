using Evdevex.Camera.Helper;
using OpenCvSharp;
using Xunit;

namespace Evdevex.Tests
{
    public class FramingTests
    {
        [Fact]
        public void FindROI_LightQuadrilateral_IsCutOutStraight()
        {
            using var frame = new Mat(480, 640, MatType.CV_8UC4, new Scalar(30, 30, 30, 255));
            var page = new[] { new Point(150, 100), new Point(450, 110), new Point(440, 400), new Point(160, 390) };
            Cv2.FillConvexPoly(frame, page, new Scalar(230, 230, 230, 255));

            using var roi = FramingHelper.FindROI(frame);

            Assert.InRange(roi.Width, 280, 310);
            Assert.InRange(roi.Height, 280, 300);
            Assert.Equal(MatType.CV_8UC4, roi.Type());
            Assert.True(Cv2.Mean(roi).Val0 > 200);
        }

        [Fact]
        public void FindROI_BlankFrame_GivesInputSize()
        {
            using var frame = new Mat(480, 640, MatType.CV_8UC4, new Scalar(30, 30, 30, 255));

            using var roi = FramingHelper.FindROI(frame);

            Assert.Equal(frame.Size(), roi.Size());
        }
    }
}
