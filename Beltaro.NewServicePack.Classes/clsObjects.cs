/*
 * Carries one sys.objects row read by ExecSql: schema, object name and type code.
 */
namespace Beltaro.NewServicePack.Classes
{
    public class clsObjects
    {
        public string NameObject { get; set; }
        public string NameSchema { get; set; }
        public string Type { get; set; }
    }
}
