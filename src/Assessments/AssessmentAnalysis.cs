using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Assessments
{
    /// <summary>
    /// One saved assessment session: its id, when it was taken and its result object.
    /// </summary>
    public class AssessmentAnalysisSessionResult
    {
        public string sessionId;
        public DateTime dateTime;
        public JObject result;

        public string GetDateTimeString()
        {
            return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Every session of one assessment type, in date order.
    /// </summary>
    public class AssessmentAnalysisElement
    {
        public AssessmentType type;
        public List<AssessmentAnalysisSessionResult> data = new List<AssessmentAnalysisSessionResult>();
    }

    public class LoggedPosition
    {
        public float x;
        public float y;
    }

    /// <summary>
    /// The centre-of-pressure path logged in each stabilometry condition.
    /// </summary>
    public class StabilometryRawDataPayload
    {
        public List<LoggedPosition> SolidSurfaceEyesOpen;
        public List<LoggedPosition> SolidSurfaceEyesClosed;
        public List<LoggedPosition> SoftSurfaceEyesOpen;
        public List<LoggedPosition> SoftSurfaceEyesClosed;
    }

    /// <summary>
    /// Each session's reach per direction, in percent of the target distance.
    /// </summary>
    public class LoSPayload
    {
        public List<List<float>> limitsSessions;
    }

    /// <summary>
    /// Each session's logged path, in percent of the target distance.
    /// </summary>
    public class LoSRawDataPayload
    {
        public List<List<LoggedPosition>> limitsSessions;
    }
}
