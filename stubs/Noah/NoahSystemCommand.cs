// Stand-in for Noah 4's NoahSystemCS_SharedLib: the commands of Noah's configuration database.
namespace NoahSystemCS_SharedLib
{
    public enum Noah4SystemCommandEnum
    {
        SetConfigByScopeData,
        SetConfigByScopeAndPropertyData,
        GetProperty,
        GetConfigInstalledScopes
    }

    public class Noah4SystemCommand
    {
        public Noah4SystemCommandEnum Command { get; set; }

        public object Data { get; set; }
    }

    public class Noah4ConfigurationDataByPropertyValue
    {
        public string Scope { get; set; }

        public string Property { get; set; }

        public string Value { get; set; }
    }
}
