/*
 * Plain data shapes exchanged with the web API through Json.NET. The two enums carry
 * StringEnumConverter, so they travel as names such as "Squat" rather than numbers.
 * ROMSessionResult adds an angle range to a session's fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Control
{
    public class Clinician
    {
        public string username;
        public string password;
    }

    public class Institution
    {
        public string id;
        public string name;
        public string address;
        public string country;
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum TherapyScenarios { Balance, WeightShift, Squat }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceMode { Standing, Sitting }

    public class SessionResult
    {
        public string id;
        public string patientId;
        public TherapyScenarios scenario;
        public DeviceMode deviceMode;
        public string dateTime;
        public float durationSeconds;
    }

    public class ROMSessionResult : SessionResult
    {
        public float minAngle;
        public float maxAngle;
    }
}
