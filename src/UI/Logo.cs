/*
 * Draws the logo on a 100×100 design grid centred at (50,50) and scales it to the requested pixel
 * size. The result is rendered into a frozen bitmap. The onBlue flag switches the track,
 * inner-disc and segment colours for use on a blue background, while the check mark stays blue.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IdsIfcValidator.UI
{
    /// <summary>Логотип IDS: кольцо с выделенным сегментом и галка.</summary>
    internal static class Logo
    {
        static readonly Color Blue = Color.FromRgb(0x1f, 0x78, 0xf5);
        static readonly Color BlueTop = Color.FromRgb(0x2a, 0x8c, 0xf9);
        static readonly Color BlueBottom = Color.FromRgb(0x14, 0x70, 0xf5);
        static readonly Color Track = Color.FromRgb(0xdc, 0xe8, 0xf8);

        /// <summary>
        /// A stroke of width 21 centred on radius 39.5 spans radius 29 to 50. The ring therefore
        /// touches the box edge, and InnerRadius equals its inner edge.
        /// </summary>
        const double RingRadius = 39.5, RingWidth = 21, InnerRadius = 29;
        /// <summary>
        /// Both points lie about 39.5 from the centre, on the ring's centre line, so the arc
        /// follows the track.
        /// </summary>
        static readonly Point ArcStart = new Point(86.6, 35.2);
        static readonly Point ArcEnd = new Point(34.6, 86.4);

        public static BitmapSource Render(int size, bool onBlue = false)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // For example, size 48 gives a scale of 0.48, so the outer edge of the ring lands
                // at 24 pixels from the centre.
                dc.PushTransform(new ScaleTransform(size / 100.0, size / 100.0));
                Draw(dc, onBlue);
                dc.Pop();
            }
            // At 96 DPI one scaled unit is one pixel. Pbgra32 keeps the transparent corners.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // rendered it.
            bmp.Freeze();
            return bmp;
        }

        static void Draw(DrawingContext dc, bool onBlue)
        {
            var c = new Point(50, 50);

            // трек кольца: на белом — светло-голубой #dce8f8, на синем — полупрозрачный белый
            var trackBrush = onBlue
                ? new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF))
                : new SolidColorBrush(Track);
            dc.DrawEllipse(null, new Pen(trackBrush, RingWidth), c, RingRadius, RingRadius);

            // внутренний белый круг: на синем знаке — меньшего радиуса
            double innerR = onBlue ? 24 : InnerRadius;
            // With onBlue, the radius 24 leaves a 5-unit band between the white disc and the
            // ring's inner edge at 29.
            dc.DrawEllipse(Brushes.White, null, c, innerR, innerR);

            // сегмент кольца против часовой стрелки
            var arc = ArcGeometry();

            // белая вырубка вокруг сегмента (только для белого знака)
            if (!onBlue)
                dc.DrawGeometry(null, RoundPen(Brushes.White, RingWidth + 3), arc);

            // сегмент кольца: на белом — синий градиент #2a8cf9→#1470f5, на синем — белый
            Brush ringBrush = onBlue
                ? (Brush)Brushes.White
                : new LinearGradientBrush(BlueTop, BlueBottom, new Point(0, 0), new Point(0, 1));
            // On the white logo, a stroke 3 units wider was drawn first, so 1.5 units of white
            // show around the segment and its round caps.
            dc.DrawGeometry(null, RoundPen(ringBrush, RingWidth), arc);

            // галка
            var check = new StreamGeometry();
            using (var sg = check.Open())
            {
                sg.BeginFigure(new Point(33, 50.6), false, false);
                sg.LineTo(new Point(44.9, 62), true, true);
                sg.LineTo(new Point(64.3, 40.9), true, true);
            }
            check.Freeze();
            // The check is drawn last and stays within about 17 units of the centre. With a pen
            // half-width of 3.7 it stays inside even the smaller disc of radius 24.
            dc.DrawGeometry(null, RoundPen(new SolidColorBrush(Blue), 7.4), check);
        }

        static Geometry ArcGeometry()
        {
            var g = new StreamGeometry();
            using (var sg = g.Open())
            {
                sg.BeginFigure(ArcStart, false, false);
                // isLargeArc together with counterclockwise sweep takes the long way round between
                // the two points.
                sg.ArcTo(ArcEnd, new Size(RingRadius, RingRadius), 0,
                    true, SweepDirection.Counterclockwise, true, true);
            }
            g.Freeze();
            return g;
        }

        static Pen RoundPen(Brush brush, double width)
        {
            // Round caps and joins give the arc ends and the check corners their rounded shape.
            return new Pen(brush, width)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
        }
    }
}
