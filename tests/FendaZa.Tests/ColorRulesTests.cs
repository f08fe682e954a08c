/*
 * Checks the colour rules: hue bytes to RGB and back, HSV to RGB, a design's corrected RGB content
 * for encoding types 0 and 1, and the Android service's channel swapping on PNG images. ColorOf
 * and ByteOf wrap the ColorConverter calls, so cases are written as channels from 0 to 1 and
 * single bytes. AssertColor compares doubles to six decimal places. The image test builds a
 * two-pixel PNG with BigGustave, passes it through ImageColorProfiler for each profile and decodes
 * the result again, after WholePng has checked that the bytes end where the PNG ends.
 */
using System;
using System.Collections.Generic;
using BigGustave;
using FendaZa;
using FendaZa.Droid;
using Xunit;

namespace FendaZa.Tests
{
    public class ColorRulesTests
    {
        /// <summary>
        /// Turns a hue byte into RGB channels from 0 to 1.
        /// </summary>
        static ColorConverter.RGBColor ColorOf(byte value)
        {
            return ColorConverter.HueByteToRGBColor(new ColorConverter.HueByte { Value = value });
        }

        /// <summary>
        /// Does the inverse of ColorOf: RGB channels go in and the hue byte's Value comes out.
        /// </summary>
        static byte ByteOf(double r, double g, double b)
        {
            return ColorConverter.RGBColorToHueByte(new ColorConverter.RGBColor { R = r, G = g, B = b }).Value;
        }

        /// <summary>
        /// The conversions work in doubles, so each channel only has to match to six decimal
        /// places.
        /// </summary>
        static void AssertColor(double r, double g, double b, ColorConverter.RGBColor c)
        {
            Assert.Equal(r, c.R, 6);
            Assert.Equal(g, c.G, 6);
            Assert.Equal(b, c.B, 6);
        }

        [Fact]
        public void EveryHueByteRoundTripsAndZeroIsWhite()
        {
            AssertColor(1, 1, 1, ColorOf(0));
            Assert.Equal(0, ByteOf(1, 1, 1));
            for (int value = 0; value < 256; value++)
            {
                var c = ColorOf((byte)value);
                // Full value: the brightest channel is always on.
                Assert.Equal(1.0, Math.Max(c.R, Math.Max(c.G, c.B)), 6);
                // All 256 byte values must come back unchanged from byte to colour to byte, so no
                // two bytes share a colour.
                Assert.Equal(value, ByteOf(c.R, c.G, c.B));
            }
        }

        [Fact]
        public void HsvToRgbOnPrimaryAndSecondaryHues()
        {
            // The keys are hues in degrees at full saturation and value. 360 must give the same
            // red as 0.
            var cases = new Dictionary<double, double[]>
            {
                { 0, new double[] { 1, 0, 0 } }, { 60, new double[] { 1, 1, 0 } }, { 120, new double[] { 0, 1, 0 } },
                { 180, new double[] { 0, 1, 1 } }, { 240, new double[] { 0, 0, 1 } }, { 300, new double[] { 1, 0, 1 } },
                { 360, new double[] { 1, 0, 0 } },
            };
            foreach (var c in cases)
            {
                AssertColor(c.Value[0], c.Value[1], c.Value[2], ColorConverter.HSVColor2RGBColor(new ColorConverter.HSVColor { H = c.Key, S = 1, V = 1 }));
            }
            // Saturation 0.5 at hue 0 keeps the strongest channel at V = 1 and lowers the others
            // to V·(1−S) = 0.5.
            AssertColor(1, 0.5, 0.5, ColorConverter.HSVColor2RGBColor(new ColorConverter.HSVColor { H = 0, S = 0.5, V = 1 }));
            // Value 0.5 scales the only lit channel, blue, down to 0.5.
            AssertColor(0, 0, 0.5, ColorConverter.HSVColor2RGBColor(new ColorConverter.HSVColor { H = 240, S = 1, V = 0.5 }));
            // Zero saturation gives white whatever the hue.
            AssertColor(1, 1, 1, ColorConverter.HSVColor2RGBColor(new ColorConverter.HSVColor { H = 200, S = 0, V = 1 }));
        }

        /// <summary>
        /// Builds a design with red, green and blue content 10, 20 and 30 and the given encoding
        /// type, then returns the three corrected values for one colour byte.
        /// </summary>
        static double[] Corrected(int encoding, byte color)
        {
            var design = new DesignInfo { DesignEncodingType = encoding, DesignRedContent = 10, DesignGreenContent = 20, DesignBlueContent = 30 };
            design.GetCorrectedRGBContent(color, out double r, out double g, out double b);
            return new[] { r, g, b };
        }

        [Fact]
        public void CorrectedContentOfEncoding0SwapsByTheLowTwoBits()
        {
            // 0 leaves the order unchanged, 1 swaps red and green, 2 swaps red and blue, and 3
            // swaps green and blue.
            Assert.Equal(new double[] { 10, 20, 30 }, Corrected(0, 0));
            Assert.Equal(new double[] { 20, 10, 30 }, Corrected(0, 1));
            Assert.Equal(new double[] { 30, 20, 10 }, Corrected(0, 2));
            Assert.Equal(new double[] { 10, 30, 20 }, Corrected(0, 3));
            // 0x06 is binary 110; its low two bits are 2, so it gives the same red and blue swap
            // as 2.
            Assert.Equal(new double[] { 30, 20, 10 }, Corrected(0, 0x06));
        }

        [Fact]
        public void CorrectedContentOfEncoding1ScalesByTheHueBytesColour()
        {
            // Byte 0 is white (see the first test), so every content stays at full strength.
            Assert.Equal(new double[] { 10, 20, 30 }, Corrected(1, 0));
            byte cyan = ByteOf(0, 1, 1);
            // Cyan has a red channel of 0, so the red content drops to 0 while green and blue keep
            // theirs.
            Assert.Equal(new double[] { 0, 20, 30 }, Corrected(1, cyan));
            // Half saturated red halves green and blue.
            Assert.Equal(new double[] { 10, 10, 15 }, Corrected(1, ByteOf(1, 0.5, 0.5)));
        }

        [Fact]
        public void ImageColorProfilerSwapsChannelsByProfile()
        {
            // A 2 by 1 image without an alpha channel, with two pixels whose channels all differ
            // so every swap shows.
            var builder = PngBuilder.Create(2, 1, false);
            builder.SetPixel(10, 20, 30, 0, 0);
            builder.SetPixel(200, 100, 50, 1, 0);
            var png = builder.Save();
            var service = new AndroidPlatformDependentService();

            // The profiles follow the same swaps as encoding 0, applied to both pixels; for
            // example, profile 2 turns (200, 100, 50) into (50, 100, 200).
            var expected = new Dictionary<int, byte[]>
            {
                { 0, new byte[] { 10, 20, 30, 200, 100, 50 } },
                { 1, new byte[] { 20, 10, 30, 100, 200, 50 } },
                { 2, new byte[] { 30, 20, 10, 50, 100, 200 } },
                { 3, new byte[] { 10, 30, 20, 200, 50, 100 } },
            };
            foreach (var profile in expected)
            {
                var image = Png.Open(WholePng(service.ImageColorProfiler(png, profile.Key)));
                var p0 = image.GetPixel(0, 0);
                var p1 = image.GetPixel(1, 0);
                Assert.Equal(profile.Value, new[] { p0.R, p0.G, p0.B, p1.R, p1.G, p1.B });
            }
            // The colorizer's output is only checked to end as a whole PNG; its pixels are not
            // compared.
            WholePng(service.ImageColorizer(png, 255, 128, 0));
        }

        /// <summary>The image's bytes end with the PNG's closing IEND chunk: nothing of a larger buffer follows.</summary>
        static byte[] WholePng(byte[] data)
        {
            Assert.Equal(new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }, data[^8..]);
            return data;
        }
    }
}
