using Beltaro.NewServicePack.Classes;

namespace Beltaro.NewServicePack.Windows.Classes
{
    /// <summary>
    /// Holds the logged-in user; a caller signs in with Program.Usuario.GetUser(...).
    /// </summary>
    public static class Program
    {
        public static User Usuario = new User();
    }
}
