using Assessments;
using UnityEngine.Localization.Settings;

namespace Main.Reporting
{
    public static class ReportLocalizedStrings
    {
        public static string Get(string key)
        {
            return LocalizationSettings.StringDatabase.GetTable("MivanixLanguagesTable").GetEntry(key).GetLocalizedString();
        }

        /// <summary>
        /// The title of a chart's Y axis, by assessment type and axis index.
        /// </summary>
        public static string GetYAxisTitle(AssessmentType type, int axisIndex)
        {
            return Get($"YAxis_{type}_{axisIndex}");
        }
    }
}
