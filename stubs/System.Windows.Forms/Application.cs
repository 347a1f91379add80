// Stand-in for System.Windows.Forms.Application, whose Mono version needs an X display before it
// does anything. The service only calls Exit, which ends the message loops of the process; a
// service runs none, so there is nothing to end.
namespace System.Windows.Forms
{
    public static class Application
    {
        public static void Exit()
        {
        }
    }
}
