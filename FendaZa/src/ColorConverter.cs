using System;

namespace FendaZa
{
    /// <summary>
    /// Converts between colours and the one-byte hue code the garment takes. The high 5 bits hold
    /// the hue in 32 steps of 11.25 degrees, the low 3 bits the saturation step s, meaning
    /// (s + 1) / 8; value is always full. Byte 0 alone is white, so all 256 bytes differ.
    /// </summary>
    public class ColorConverter
    {
        public class HueByte
        {
            public byte Value { get; set; }
        }

        /// <summary>
        /// Channels in 0..1.
        /// </summary>
        public class RGBColor
        {
            public double R { get; set; }
            public double G { get; set; }
            public double B { get; set; }
        }

        /// <summary>
        /// Hue in degrees, saturation and value in 0..1.
        /// </summary>
        public class HSVColor
        {
            public double H { get; set; }
            public double S { get; set; }
            public double V { get; set; }
        }

        public static RGBColor HueByteToRGBColor(HueByte hueByte)
        {
            if (hueByte.Value == 0)
            {
                return new RGBColor { R = 1, G = 1, B = 1 };
            }
            return HSVColor2RGBColor(new HSVColor
            {
                H = (hueByte.Value >> 3) * 360.0 / 32,
                S = ((hueByte.Value & 0x7) + 1) / 8.0,
                V = 1
            });
        }

        /// <summary>
        /// Returns the byte whose colour is nearest in RGB space.
        /// </summary>
        public static HueByte RGBColorToHueByte(RGBColor color)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int b = 0; b < 256; b++)
            {
                var c = HueByteToRGBColor(new HueByte { Value = (byte)b });
                double distance = Math.Pow(c.R - color.R, 2) + Math.Pow(c.G - color.G, 2) + Math.Pow(c.B - color.B, 2);
                if (distance < bestDistance)
                {
                    best = b;
                    bestDistance = distance;
                }
            }
            return new HueByte { Value = (byte)best };
        }

        public static RGBColor HSVColor2RGBColor(HSVColor hsv)
        {
            double h = ((hsv.H % 360) + 360) % 360 / 60;
            int sector = (int)h;
            double f = h - sector;
            double p = hsv.V * (1 - hsv.S);
            double q = hsv.V * (1 - hsv.S * f);
            double t = hsv.V * (1 - hsv.S * (1 - f));
            double v = hsv.V;
            switch (sector)
            {
                case 0: return new RGBColor { R = v, G = t, B = p };
                case 1: return new RGBColor { R = q, G = v, B = p };
                case 2: return new RGBColor { R = p, G = v, B = t };
                case 3: return new RGBColor { R = p, G = q, B = v };
                case 4: return new RGBColor { R = t, G = p, B = v };
                default: return new RGBColor { R = v, G = p, B = q };
            }
        }
    }
}
