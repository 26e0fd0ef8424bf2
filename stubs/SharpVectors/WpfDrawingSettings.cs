// Stand-in for SharpVectors' WpfDrawingSettings: the options that the main program sets.
namespace SharpVectors.Renderers.Wpf;

public sealed class WpfDrawingSettings
{
    public bool IncludeRuntime { get; set; } = true;

    public bool TextAsGeometry { get; set; }
}
