using System.Collections.Generic;
using System.Linq;
using Assessments;
using ChartUtil;
using Newtonsoft.Json.Linq;

namespace Main.Reporting
{
    /// <summary>
    /// Fills the capture chart's series and categories for each chart of the report.
    /// </summary>
    public static class ChartConfigurationHelper
    {
        public class GameOverviewData
        {
            public string scenario;
            public int numberOfSessions;
        }

        /// <summary>
        /// Counts the therapy sessions of each scenario, in order of first appearance. Gives null
        /// when there are no records.
        /// </summary>
        public static List<GameOverviewData> ProcessTherapyDataForOverviewChart(string[] rawTherapySessionData)
        {
            List<GameOverviewData> overview = rawTherapySessionData?
                .Where(record => !string.IsNullOrWhiteSpace(record))
                .GroupBy(record => (string)JObject.Parse(record)["scenario"])
                .Select(group => new GameOverviewData { scenario = group.Key, numberOfSessions = group.Count() })
                .ToList();
            return overview == null || overview.Count == 0 ? null : overview;
        }

        /// <summary>
        /// One bar per scenario. Replaces whatever data the chart held.
        /// </summary>
        public static void ConfigureChartForOverview(Chart chart, List<GameOverviewData> dataPoints)
        {
            chart.chartData.series.Clear();
            chart.chartData.categories.Clear();
            chart.chartData.series.Add(new Series
            {
                show = true,
                colorIndex = 0,
                data = dataPoints.Select(point => new Data(point.numberOfSessions)).ToList()
            });
            chart.chartData.categories.AddRange(dataPoints.Select(point => point.scenario));
            chart.chartOptions.yAxis.autoAxisValues = true;
            chart.UpdateChart();
        }

        public static void AddResultsOfMCTSIB(List<AssessmentAnalysisSessionResult> sessions, Chart chart, string legend)
        {
            AddSeries(chart, sessions, legend, "score", 0);
        }

        public static void AddResultsOfStepping(List<AssessmentAnalysisSessionResult> sessions, Chart chart, string legend)
        {
            AddSeries(chart, sessions, legend, "tempo", 0);
        }

        public static void AddResultsOfFiveTimesSitToStand(List<AssessmentAnalysisSessionResult> sessions, Chart chart, string legend)
        {
            AddSeries(chart, sessions, legend, "time", 0);
        }

        public static void AddResultsOfROMCOP(List<AssessmentAnalysisSessionResult> sessions, Chart chart, string[] legendTitles)
        {
            AddSeries(chart, sessions, legendTitles[0], "mlRange", 0);
            AddSeries(chart, sessions, legendTitles[1], "apRange", 1);
        }

        /// <summary>
        /// One point per session, in list order. A session whose result lacks the value gets a
        /// hidden point, so the points stay in line with the date categories.
        /// </summary>
        private static void AddSeries(Chart chart, List<AssessmentAnalysisSessionResult> sessions, string name, string resultField, int colorIndex)
        {
            chart.chartData.series.Add(new Series
            {
                name = name,
                show = true,
                colorIndex = colorIndex,
                data = sessions.Select(session =>
                {
                    float? value = (float?)session.result?[resultField];
                    return new Data(value ?? 0) { show = value != null };
                }).ToList()
            });
        }
    }
}
