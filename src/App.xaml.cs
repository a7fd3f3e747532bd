using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
namespace SimpleFriend
{
    public partial class App : Application
    {
    }
}
