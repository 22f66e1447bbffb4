using System.Linq;

namespace OverrideTool
{
    class Program
    {
        /// <summary>
        /// Takes the override code as the first argument; exits with 0 when the machine is in
        /// override mode.
        /// </summary>
        static int Main(string[] args)
        {
            return Override.Start(args.FirstOrDefault()) ? 0 : 1;
        }
    }
}
