/*
 * Patient record, serialized whole by Json.NET when created or updated.
 */
namespace Main
{
    public class Patient
    {
        public string id;
        public string nameSurname;
        public string medicalDeviceProfileId;
    }
}
