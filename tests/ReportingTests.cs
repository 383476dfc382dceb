/*
 * Tests the chart and report code of the scene TestScene builds. They check how
 * ChartCaptureManager turns assessment sessions into chart categories, series and axis limits, and
 * that its captures come back as PNG bytes. They also check that the report button writes a PDF to
 * a fresh desktop folder, or writes nothing when the server is down and the popup is discarded.
 * Coroutines go through Run, which starts them on a MonoBehaviour and steps frames until they end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assessments;
using ChartUtil;
using Control;
using Diagnostic;
using Main.Reporting;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ReportingTests
{
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };

    /// <summary>
    /// The wrapper yields the routine, so EngineHost steps it as a nested coroutine and done is set
    /// only after it ends; the test fails past the given seconds, 30 by default.
    /// </summary>
    private static void Run(MonoBehaviour owner, IEnumerator routine, double seconds = 30)
    {
        bool done = false;
        IEnumerator Wrapper()
        {
            yield return routine;
            done = true;
        }
        owner.StartCoroutine(Wrapper());
        Assert.True(EngineHost.RunUntil(() => done, seconds), "the coroutine did not end");
    }

    /// <summary>
    /// Null counts as not a PNG, and fewer than four bytes never match the signature.
    /// </summary>
    private static bool IsPng(byte[] bytes) => bytes != null && bytes.Take(4).SequenceEqual(PngSignature);

    /// <summary>
    /// Each JSON text becomes one session, named s0, s1 and so on, and dated from 1 May 2026 by its
    /// index: the third gets 2026-05-03.
    /// </summary>
    private static AssessmentAnalysisElement Element(AssessmentType type, params string[] results) => new AssessmentAnalysisElement
    {
        type = type,
        data = results.Select((result, day) => new AssessmentAnalysisSessionResult { sessionId = $"s{day}", dateTime = new DateTime(2026, 5, day + 1), result = JObject.Parse(result) }).ToList()
    };

    [Fact]
    public void OverviewChartCountsSessionsPerScenarioAndGivesNoImageWithoutSessions()
    {
        using var test = new TestScene();
        ChartCaptureManager manager = test.scene.chartCaptureManager;
        byte[] image = null;
        Run(manager, manager.ConfigureAndCaptureOverview("pat-1", test.scene.canvas, null, bytes => image = bytes));
        Assert.True(IsPng(image));
        // For pat-1 the overview has one category per scenario, with three Balance and two
        // WeightShift sessions in a single series.
        Assert.Equal(new[] { "Balance", "WeightShift" }, manager.ezChartForCapture.chartData.categories);
        Assert.Equal(new[] { 3f, 2f }, manager.ezChartForCapture.chartData.series.Single().data.Select(point => point.value));

        // A one-byte array is set first, so the null check proves the callback was called with
        // null for pat-2, who has no sessions.
        image = new byte[1];
        Run(manager, manager.ConfigureAndCaptureOverview("pat-2", test.scene.canvas, null, bytes => image = bytes));
        Assert.Null(image);
    }

    /// <summary>
    /// Each row gives a type, two results, the expected legend of the first series and its two
    /// values; ROMCOP results hold two ranges and chart two series, the medio-lateral one first.
    /// </summary>
    [Theory]
    [InlineData(AssessmentType.mCTSIB, "{\"score\":60}", "{\"score\":75}", "Score", 60f, 75f)]
    [InlineData(AssessmentType.Stepping, "{\"tempo\":1.2}", "{\"tempo\":1.5}", "Steps per second", 1.2f, 1.5f)]
    [InlineData(AssessmentType.FiveTimesSitToStand, "{\"time\":15}", "{\"time\":12}", "Time", 15f, 12f)]
    [InlineData(AssessmentType.ROMCOP, "{\"mlRange\":7,\"apRange\":5}", "{\"mlRange\":9,\"apRange\":6}", "Medio-lateral range", 7f, 9f)]
    public void ChartedAssessmentsGetOneSeriesPointPerSessionAndDateCategories(AssessmentType type, string first, string last, string legend, float firstValue, float lastValue)
    {
        using var test = new TestScene();
        Chart chart = test.scene.chartCaptureManager.ezChartForCapture;
        test.scene.chartCaptureManager.ConfigureAndDisplayChart(Element(type, first, last), type);
        Assert.Equal(new[] { "2026-05-01", "2026-05-02" }, chart.chartData.categories);
        Assert.Equal(legend, chart.chartData.series[0].name);
        Assert.Equal(new[] { firstValue, lastValue }, chart.chartData.series[0].data.Select(point => point.value));
        Assert.Equal(type == AssessmentType.ROMCOP ? 2 : 1, chart.chartData.series.Count);
        Assert.NotNull(chart.chartOptions.yAxis.title);
    }

    [Fact]
    public void ChartAxesFollowTheData()
    {
        using var test = new TestScene();
        ChartCaptureManager manager = test.scene.chartCaptureManager;
        ChartOptions options = manager.ezChartForCapture.chartOptions;

        manager.ConfigureAndDisplayChart(Element(AssessmentType.mCTSIB, "{\"score\":70}", "{\"score\":70}"), AssessmentType.mCTSIB);
        Assert.False(options.yAxis.autoAxisValues);
        // Two equal scores of 70 give a flat line, so y is fixed 0.1 either side, from 69.9 to
        // 70.1, with automatic values off.
        Assert.Equal(69.9f, options.yAxis.min, 3);
        Assert.Equal(70.1f, options.yAxis.max, 3);

        manager.ConfigureAndDisplayChart(Element(AssessmentType.mCTSIB), AssessmentType.mCTSIB);
        // With no sessions both axes are fixed, y from 0 to 1 and x from 0 to 0; data turns
        // automatic x back on.
        Assert.Equal((0f, 1f, 0f, 0f), (options.yAxis.min, options.yAxis.max, options.xAxis.min, options.xAxis.max));
        Assert.False(options.xAxis.autoAxisValues);
        manager.ConfigureAndDisplayChart(Element(AssessmentType.mCTSIB, "{\"score\":70}", "{\"score\":70}"), AssessmentType.mCTSIB);
        Assert.True(options.xAxis.autoAxisValues);

        // A session without a score still gets its date category, and with scores 70 and 80 both
        // axes are automatic.
        manager.ConfigureAndDisplayChart(Element(AssessmentType.mCTSIB, "{\"score\":70}", "{}", "{\"score\":80}"), AssessmentType.mCTSIB);
        Assert.True(options.yAxis.autoAxisValues && options.xAxis.autoAxisValues);
        Assert.Equal(3, manager.ezChartForCapture.chartData.categories.Count);
    }

    [Fact]
    public void SymmetryChartShowsBothSidesAndItsRestoreActionPutsTheOptionsBack()
    {
        using var test = new TestScene();
        ChartCaptureManager manager = test.scene.chartCaptureManager;
        ChartOptions options = manager.ezChartForCapture.chartOptions;
        options.yAxis.max = 7;
        Action restore = manager.ConfigureAndDisplaySymmetryChart(new SymmetryReportData { left = 48.254f, right = 51.746f });
        // Percentages show two decimals: 48.254 becomes L: 48.25% and 51.746 becomes R: 51.75%.
        Assert.Equal(new[] { "L: 48.25%", "R: 51.75%" }, manager.ezChartForCapture.chartData.categories);
        // The symmetry chart fixes y from 0 to 100 and hides the legend, overriding the max of 7
        // set just before.
        Assert.Equal((0f, 100f, false), (options.yAxis.min, options.yAxis.max, options.legend.enable));

        restore();
        // restore brings back the max of 7, the legend and x labels at font size 14.
        Assert.Equal((7f, true, 14), (options.yAxis.max, options.legend.enable, options.xAxis.labelOption.fontSize));
    }

    [Fact]
    public void StabilometryAndLimitsOfStabilityCapturesFillTheirSlotsWithPngImages()
    {
        using var test = new TestScene();
        ChartCaptureManager manager = test.scene.chartCaptureManager;
        var stabilometry = new ReportImageData.StabilometryImageData();
        // One call fills all four slots of the StabilometryImageData for as-1.
        Run(manager, manager.GenerateAndCaptureStabilometry("as-1", stabilometry, test.scene.canvas, null));
        Assert.All(new[] { stabilometry.eyesOpenHardSurface, stabilometry.eyesClosedHardSurface, stabilometry.eyesOpenSoftSurface, stabilometry.eyesClosedSoftSurface },
            image => Assert.True(IsPng(image)));

        byte[] limits = null;
        Run(manager, manager.GenerateAndCaptureLoS("as-3", bytes => limits = bytes, test.scene.canvas, null));
        Assert.True(IsPng(limits));
    }

    /// <summary>Points the desktop folder, where reports are written, at a new empty folder.</summary>
    private static string NewDesktop()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        // HOME changes for the whole test process, so later reports in the same process go here
        // until the next call.
        Environment.SetEnvironmentVariable("HOME", home);
        return Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName;
    }

    private static void PressReportButtonAndWait(TestScene test)
    {
        GameObject indicator = Scene.GetField<GameObject>(test.scene.reportGenerator, "loadingIndicator");
        test.scene.reportGenerator.GenerateAndSaveReport();
        // The indicator switches on during the press itself; the report counts as done when it
        // goes off again, within 60 seconds.
        Assert.True(indicator.activeSelf);
        Assert.True(EngineHost.RunUntil(() => !indicator.activeSelf, 60), "the report did not finish");
    }

    [Fact]
    public void ReportButtonWritesAPdfForThePatientAndAPlaceholderWithoutOne()
    {
        using var test = new TestScene();
        // Institution data is fetched from the server and stored in
        // DBManager.completeInstitutionData before the report runs.
        DBManager.completeInstitutionData = TestScene.Await<Institution>(done => test.scene.handler.GetInstitutionInformation("inst-1", test.scene.canvas, done));
        string desktop = NewDesktop();
        LocationPointer.currentPatient = new Main.Patient { id = "pat-1", nameSurname = "Ana Lee" };
        PressReportButtonAndWait(test);
        // There is exactly one PDF, and its file name contains the patient's name.
        string report = Directory.GetFiles(desktop, "*.pdf").Single();
        Assert.Contains("Ana Lee", report);
        Assert.StartsWith("%PDF", File.ReadAllText(report));
        Assert.True(new FileInfo(report).Length > 20000);

        LocationPointer.currentPatient = null;
        PressReportButtonAndWait(test);
        // With no current patient, a second PDF is still written.
        Assert.Equal(2, Directory.GetFiles(desktop, "*.pdf").Length);
    }

    [Fact]
    public void ReportButtonIgnoresASecondPressAndDiscardWritesNothing()
    {
        using var test = new TestScene(serverUp: false);
        DBManager.completeInstitutionData = new Institution { name = "Clinic" };
        string desktop = NewDesktop();
        LocationPointer.currentPatient = new Main.Patient { id = "pat-1", nameSurname = "Ana Lee" };
        test.scene.reportGenerator.GenerateAndSaveReport();
        NoConnectionPopup popup = null;
        Assert.True(EngineHost.RunUntil(() => (popup = Scene.GetField<NoConnectionPopup>(test.scene.handler, "activePopup")) != null, 15));
        // A second press while the popup is open must not queue a second retry action.
        test.scene.reportGenerator.GenerateAndSaveReport();
        EngineHost.RunUntil(() => false, 1);
        Assert.Single(Scene.GetField<List<Action>>(popup, "retryActions"));

        popup.Discard();
        EngineHost.RunUntil(() => false, 1);
        // Discard switches the indicator off, and nothing is written to the desktop.
        Assert.False(Scene.GetField<GameObject>(test.scene.reportGenerator, "loadingIndicator").activeSelf);
        Assert.Empty(Directory.GetFiles(desktop));
    }
}
