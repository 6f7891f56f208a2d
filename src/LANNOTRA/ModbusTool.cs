using System.Collections.Generic;


namespace LANNOTRA
{
    public static partial class ModbusTool
    {

        public static List<string> ModbusCmdList = new List<string>();

    }

}
