using System.Windows;
namespace SimpleFriend
{
    public partial class App : Application
    {
    }
}
