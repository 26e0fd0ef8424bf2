// Stand-in for SharpVectors' FileSvgReader: reads the SVG subset of the program's icons (svg/g, path, rect, circle,
// ellipse, line, polyline, polygon; fill, stroke, opacity and transform, also from style="...") into a WPF DrawingGroup
// in the SVG's user coordinates. Gradients, text, masks, clips and <use> are not drawn.
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters;

public sealed class FileSvgReader : IDisposable
{
    private static readonly Regex TransformRegex = new(@"(\w+)\s*\(([^)]*)\)", RegexOptions.Compiled);
    private static readonly Regex NumberRegex = new(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);

    private readonly WpfDrawingSettings _settings;

    public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded = false)
    {
        _settings = settings ?? new WpfDrawingSettings();
    }

    public Drawing? Read(Stream stream)
    {
        XElement root = XDocument.Load(stream).Root ?? throw new InvalidDataException("SVG document is empty.");
        if (root.Name.LocalName != "svg")
        {
            throw new InvalidDataException("Root element is not <svg>.");
        }

        DrawingGroup group = ReadGroup(root, new Style());
        group.Freeze();
        return group;
    }

    public void Dispose()
    {
    }

    private DrawingGroup ReadGroup(XElement element, Style inherited)
    {
        Style style = inherited.With(element);
        DrawingGroup group = new();
        Matrix matrix = ParseTransform(Attr(element, "transform"));
        if (!matrix.IsIdentity)
        {
            group.Transform = new MatrixTransform(matrix);
        }

        if (style.Opacity < 1)
        {
            group.Opacity = style.Opacity;
        }

        foreach (XElement child in element.Elements())
        {
            Drawing? drawing = child.Name.LocalName switch
            {
                "g" or "svg" or "a" or "switch" => ReadGroup(child, style),
                _ => ReadShape(child, style)
            };
            if (drawing is not null)
            {
                group.Children.Add(drawing);
            }
        }

        return group;
    }

    private static Drawing? ReadShape(XElement element, Style inherited)
    {
        Style style = inherited.With(element);
        Geometry? geometry = ReadGeometry(element, style);
        if (geometry is null)
        {
            return null;
        }

        Matrix matrix = ParseTransform(Attr(element, "transform"));
        if (!matrix.IsIdentity)
        {
            geometry.Transform = new MatrixTransform(matrix);
        }

        bool open = element.Name.LocalName is "line" or "polyline";
        Brush? fill = open ? null : style.FillBrush();
        Pen? pen = style.StrokePen();
        if (fill is null && pen is null)
        {
            return null;
        }

        Drawing drawing = new GeometryDrawing(fill, pen, geometry);
        if (style.Opacity < 1)
        {
            DrawingGroup group = new() { Opacity = style.Opacity };
            group.Children.Add(drawing);
            return group;
        }

        return drawing;
    }

    private static Geometry? ReadGeometry(XElement element, Style style)
    {
        switch (element.Name.LocalName)
        {
            case "path":
                string data = Attr(element, "d");
                if (string.IsNullOrWhiteSpace(data))
                {
                    return null;
                }

                return Geometry.Parse((style.EvenOdd ? "F0 " : "F1 ") + data);
            case "rect":
                double width = Number(element, "width");
                double height = Number(element, "height");
                if (width <= 0 || height <= 0)
                {
                    return null;
                }

                double rx = Number(element, "rx", -1);
                double ry = Number(element, "ry", -1);
                rx = rx < 0 ? Math.Max(ry, 0) : rx;
                ry = ry < 0 ? rx : ry;
                return new RectangleGeometry(
                    new Rect(Number(element, "x"), Number(element, "y"), width, height),
                    Math.Min(rx, width / 2),
                    Math.Min(ry, height / 2));
            case "circle":
                double r = Number(element, "r");
                return r <= 0
                    ? null
                    : new EllipseGeometry(new Point(Number(element, "cx"), Number(element, "cy")), r, r);
            case "ellipse":
                double erx = Number(element, "rx");
                double ery = Number(element, "ry");
                return erx <= 0 || ery <= 0
                    ? null
                    : new EllipseGeometry(new Point(Number(element, "cx"), Number(element, "cy")), erx, ery);
            case "line":
                return new LineGeometry(
                    new Point(Number(element, "x1"), Number(element, "y1")),
                    new Point(Number(element, "x2"), Number(element, "y2")));
            case "polyline":
            case "polygon":
                double[] values = Numbers(Attr(element, "points"));
                if (values.Length < 4)
                {
                    return null;
                }

                StringBuilder builder = new(style.EvenOdd ? "F0 M" : "F1 M");
                for (int index = 0; index + 1 < values.Length; index += 2)
                {
                    builder.Append(index == 0 ? " " : " L ")
                        .Append(values[index].ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(values[index + 1].ToString(CultureInfo.InvariantCulture));
                }

                if (element.Name.LocalName == "polygon")
                {
                    builder.Append(" Z");
                }

                return Geometry.Parse(builder.ToString());
            default:
                return null;
        }
    }

    private static Matrix ParseTransform(string value)
    {
        Matrix result = Matrix.Identity;
        foreach (Match match in TransformRegex.Matches(value))
        {
            double[] args = Numbers(match.Groups[2].Value);
            Matrix step = Matrix.Identity;
            switch (match.Groups[1].Value)
            {
                case "matrix" when args.Length == 6:
                    step = new Matrix(args[0], args[1], args[2], args[3], args[4], args[5]);
                    break;
                case "translate" when args.Length >= 1:
                    step.Translate(args[0], args.Length > 1 ? args[1] : 0);
                    break;
                case "scale" when args.Length >= 1:
                    step.Scale(args[0], args.Length > 1 ? args[1] : args[0]);
                    break;
                case "rotate" when args.Length >= 1:
                    step.RotateAt(args[0], args.Length > 2 ? args[1] : 0, args.Length > 2 ? args[2] : 0);
                    break;
                case "skewX" when args.Length == 1:
                    step.Skew(args[0], 0);
                    break;
                case "skewY" when args.Length == 1:
                    step.Skew(0, args[0]);
                    break;
            }

            // The list applies right to left: the later step acts on the point first.
            result = Matrix.Multiply(step, result);
        }

        return result;
    }

    private static string Attr(XElement element, string name) => element.Attribute(name)?.Value.Trim() ?? string.Empty;

    private static double Number(XElement element, string name, double fallback = 0)
    {
        double[] values = Numbers(Attr(element, name));
        return values.Length > 0 ? values[0] : fallback;
    }

    private static double[] Numbers(string text) => NumberRegex.Matches(text)
        .Select(match => double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture))
        .ToArray();

    private sealed record Style
    {
        public string Fill { get; init; } = "black";
        public string Stroke { get; init; } = "none";
        public double StrokeWidth { get; init; } = 1;
        public double FillOpacity { get; init; } = 1;
        public double StrokeOpacity { get; init; } = 1;
        public double Opacity { get; init; } = 1;
        public bool EvenOdd { get; init; }
        public string LineCap { get; init; } = "butt";
        public string LineJoin { get; init; } = "miter";

        public Style With(XElement element)
        {
            Dictionary<string, string> values = new(StringComparer.Ordinal);
            foreach (XAttribute attribute in element.Attributes())
            {
                values[attribute.Name.LocalName] = attribute.Value.Trim();
            }

            foreach (string declaration in (element.Attribute("style")?.Value ?? string.Empty).Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon > 0)
                {
                    values[declaration[..colon].Trim()] = declaration[(colon + 1)..].Trim();
                }
            }

            return this with
            {
                Fill = values.GetValueOrDefault("fill", Fill),
                Stroke = values.GetValueOrDefault("stroke", Stroke),
                StrokeWidth = Parse(values, "stroke-width", StrokeWidth),
                FillOpacity = Parse(values, "fill-opacity", FillOpacity),
                StrokeOpacity = Parse(values, "stroke-opacity", StrokeOpacity),
                // opacity is not inherited: it applies to the element's own group.
                Opacity = Parse(values, "opacity", 1),
                EvenOdd = values.TryGetValue("fill-rule", out string? rule) ? rule == "evenodd" : EvenOdd,
                LineCap = values.GetValueOrDefault("stroke-linecap", LineCap),
                LineJoin = values.GetValueOrDefault("stroke-linejoin", LineJoin)
            };
        }

        public Brush? FillBrush() => CreateBrush(Fill, FillOpacity);

        public Pen? StrokePen()
        {
            Brush? brush = CreateBrush(Stroke, StrokeOpacity);
            if (brush is null || StrokeWidth <= 0)
            {
                return null;
            }

            PenLineCap cap = LineCap switch
            {
                "round" => PenLineCap.Round,
                "square" => PenLineCap.Square,
                _ => PenLineCap.Flat
            };
            return new Pen(brush, StrokeWidth)
            {
                StartLineCap = cap,
                EndLineCap = cap,
                LineJoin = LineJoin switch
                {
                    "round" => PenLineJoin.Round,
                    "bevel" => PenLineJoin.Bevel,
                    _ => PenLineJoin.Miter
                }
            };
        }

        private static double Parse(Dictionary<string, string> values, string name, double fallback)
        {
            if (!values.TryGetValue(name, out string? text))
            {
                return fallback;
            }

            Match match = NumberRegex.Match(text);
            return match.Success
                ? double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture)
                : fallback;
        }

        private static Brush? CreateBrush(string value, double opacity)
        {
            Color? color = ParseColor(value);
            if (color is null)
            {
                return null;
            }

            SolidColorBrush brush = new(color.Value) { Opacity = Math.Clamp(opacity, 0, 1) };
            brush.Freeze();
            return brush;
        }

        private static Color? ParseColor(string value)
        {
            value = value.Trim();
            if (value.Length == 0 || value == "none" || value.StartsWith("url(", StringComparison.Ordinal))
            {
                return null;
            }

            if (value == "currentColor")
            {
                return Colors.Black;
            }

            if (value.StartsWith('#') && value.Length == 4)
            {
                value = new string(['#', value[1], value[1], value[2], value[2], value[3], value[3]]);
            }

            if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                double[] parts = Numbers(value);
                if (parts.Length < 3)
                {
                    return null;
                }

                bool percent = value.Contains('%');
                byte Channel(double part) => (byte)Math.Clamp(Math.Round(percent ? part * 2.55 : part), 0, 255);
                byte alpha = parts.Length > 3 ? (byte)Math.Clamp(Math.Round(parts[3] * 255), 0, 255) : (byte)255;
                return Color.FromArgb(alpha, Channel(parts[0]), Channel(parts[1]), Channel(parts[2]));
            }

            try
            {
                return (Color)ColorConverter.ConvertFromString(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
