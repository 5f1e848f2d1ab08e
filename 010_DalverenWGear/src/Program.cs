using System;

namespace Dalveren.WGear
{
    internal static class Program
    {
        /// <summary>
        /// WGear 시작 (인자: 이름=값)
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            using (WGearMain main = new WGearMain())
            {
                main.Start(args);
            }
        }
    }
}
