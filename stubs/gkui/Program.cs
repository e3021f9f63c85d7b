// Stand-in for gkui.exe, the maker's own key/notice window, which is not to be had.
// MainWindow.toGkui and ListDownloadTaskWindow.toGkui start it with a version ("win-2.2")
// and the UTF-8 bytes of the video title (or "list!!!" and the address) in hex, and never
// wait for it or read it. This stand-in takes those two arguments, opens nothing and exits.
namespace gkui
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
