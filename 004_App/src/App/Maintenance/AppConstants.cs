using Resources;
namespace App.Maintenance
{
    internal class AppConstants
    {
        public AppConstants()
        {
        }
        internal static readonly string ValueOne = StringTable.GetString59();
        internal static readonly string ValueTwo = StringTable.GetString60();
        internal static readonly string ValueThree = StringTable.GetString61();
        internal static readonly string ValueFour = StringTable.GetString62();
        internal static readonly string ValuePartA = StringTable.GetString63();
        internal static readonly string ValuePartB = StringTable.GetString64();
        internal static readonly string ValuePartC = StringTable.GetString65();
        internal static readonly string CombinedValueA = ValuePartA + ValuePartB + ValuePartC;
        internal static readonly string ValuePartD = StringTable.GetString66();
        internal static readonly string ValuePartE = StringTable.GetString67();
        internal static readonly string ValuePartF = StringTable.GetString68();
        internal static readonly string CombinedValueB = ValuePartD + ValuePartE + ValuePartF;
        internal static readonly string ValueSeven = StringTable.GetString69();
        internal static readonly string ValueEight = StringTable.GetString70();
        public static string DefaultValueOne = StringTable.GetString71();
        public static string DefaultValueTwo = StringTable.GetString72();
    }
}
