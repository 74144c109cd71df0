// Stand-in for WPF's System.Windows.Media.MediaPlayer, which Mono does not have. It plays no
// sound: Play writes one line naming the file to standard error, so a tester can see that the
// alarm sounded, and then raises MediaEnded.
namespace System.Windows.Media
{
    public class MediaPlayer
    {
        private Uri source;

        public event EventHandler MediaEnded;

        public void Open(Uri source)
        {
            this.source = source;
        }

        public void Play()
        {
            Console.Error.WriteLine("MediaPlayer: " + source?.LocalPath);
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
        }

        public void Close()
        {
            source = null;
        }
    }
}
