namespace MimeVo
{
    public partial class App : System.Windows.Application
    {
    }
}
