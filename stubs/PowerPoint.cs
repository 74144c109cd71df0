// Stand-in for the PowerPoint interop assembly (Microsoft.Office.Interop.PowerPoint), which is not
// served here: only the members Form1 calls. Nothing implements them; under Mono there is no COM,
// so Marshal.GetActiveObject never hands out such an object.
namespace Microsoft.Office.Interop.PowerPoint
{
    public interface Application
    {
        SlideShowWindows SlideShowWindows { get; }
        Presentation ActivePresentation { get; }
    }

    public interface SlideShowWindows
    {
        int Count { get; }
        SlideShowWindow this[int index] { get; }
    }

    public interface SlideShowWindow
    {
        Presentation Presentation { get; }
        SlideShowView View { get; }
    }

    public interface SlideShowView
    {
        int CurrentShowPosition { get; }
        Slide Slide { get; }
    }

    public interface Slide
    {
        int SlideIndex { get; }
    }

    public interface Presentation
    {
        string FullName { get; }
        Slides Slides { get; }
        SlideShowSettings SlideShowSettings { get; }
    }

    public interface Slides
    {
        int Count { get; }
    }

    public interface SlideShowSettings
    {
        void Run();
    }
}
