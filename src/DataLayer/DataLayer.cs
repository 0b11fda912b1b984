/*
 * Holds the one data source the program uses, set at startup and read by callers.
 */
namespace DataModifier.DataLayer
{
    public static class DataLayer
    {
        private static IDataSource defaultDataSource;

        public static IDataSource DefaultDataSource
        {
            get { return defaultDataSource; }
            set { defaultDataSource = value; }
        }
    }
}
