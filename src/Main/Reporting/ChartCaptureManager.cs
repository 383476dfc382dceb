/*
 * Turns assessment and therapy results into PNG images for report PDFs by drawing them off to the
 * side and reading the pixels back. Each public coroutine first gets data, either by waiting on a
 * web callback from LocationPointer.connectionTimeoutHandler or from arguments it is given. It
 * then fills either the shared ezChartForCapture chart or a prefab made under
 * chartCaptureCanvasGO, and ends in CaptureChartForPdf or CaptureSquareGraphForPdf. Those two show
 * the screen blocker and capture canvas, render chartCaptureCamera into chartRenderTexture, encode
 * the pixels as PNG and give the bytes to a callback. The chart, the canvas, the capturedBytes
 * buffer and the prefab instance fields are shared, so captures must run one after another.
 */
using Control;
using Assessments;
using ChartUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Main.Reporting {
    public class ChartCaptureManager : MonoBehaviour {

        [Header("Scene Capture Components")]
        [SerializeField] private GameObject _stabilometryAnalysisImagesPrefab;
        /// <summary>
        /// Prefab made once for each Limits of Stability capture and destroyed again after capture.
        /// </summary>
        [SerializeField] private GameObject _limitsOfStabilityGraphPrefab;
        //Instances of World Objects
        private GameObject _analysisGraph;
        /// <summary>
        /// Holds the Limits of Stability prefab instance between its creation and its destruction
        /// in GenerateAndCaptureLoS.
        /// </summary>
        private GameObject _graphImage;

        // Make this a singleton, no need for two instances
        public static ChartCaptureManager Instance { get; private set; }

        // Chart objects in ChartCanvas
        public GameObject chartCaptureCanvasGO;
        /// <summary>
        /// The one chart that every line or bar capture reuses; ResetChartCapture must empty it
        /// before each new configuration, or old series and categories stay in the image.
        /// </summary>
        public Chart ezChartForCapture;
        public Camera chartCaptureCamera;
        /// <summary>
        /// Target the capture camera renders into; both capture methods read their pixels from this
        /// texture.
        /// </summary>
        public RenderTexture chartRenderTexture;
        /// <summary>
        /// Shown for the length of a capture and hidden again afterwards.
        /// </summary>
        public GameObject screenBlockerGO;

        //CaptureResult
        private byte[] capturedBytes;
        /// <summary>
        /// Looks the table up again on each access, so the legend and label strings follow the
        /// active locale.
        /// </summary>
        private StringTable _stringTable => LocalizationSettings.StringDatabase.GetTable("MivanixLanguagesTable");
        // Ensure this object, along with its parent and children are located in the progress report scene
        // Otherwise, calling them outside the progress report scene will cause Unity to throw exceptions, 
        // as it is no longer able to locate the gameobjects.
        void Awake() {
            // Singleton guard: a later copy destroys its own GameObject and returns, leaving the
            // first instance in place.
            if (Instance != null && Instance != this) {
                Destroy(gameObject);
                return;
            }
            Instance = this; 
            // Called with no source, so any error logged here starts with an empty prefix.
            ResetChartCapture();
        }
        /// <summary>
        /// Links chartData and chartOptions from sibling components if they are unset, then clears
        /// series and categories. If any of the three is missing it logs with the caller's source
        /// label and returns before clearing, so the old data stays.
        /// </summary>
        public void ResetChartCapture(string source = null) {
            if (ezChartForCapture == null) {
                Debug.LogError($"{source}: ezChartForCapture component missing.");
                return;
            }
            if (ezChartForCapture.chartData == null) {
                ezChartForCapture.chartData = ezChartForCapture.GetComponent<ChartData>();
            }
            if (ezChartForCapture.chartData == null) {
                Debug.LogError($"{source}: chartData component missing.");
                return;
            }
            if (ezChartForCapture.chartOptions == null) {
                ezChartForCapture.chartOptions = ezChartForCapture.GetComponent<ChartOptions>();
            }
            if (ezChartForCapture.chartOptions == null) {
                Debug.LogError($"{source}: chartOptions component missing.");
                return;
            }
            // Only the data is cleared; axis and legend options keep whatever the last
            // configuration set, which is why SetChartAxes and the symmetry restore action set
            // them again.
            ezChartForCapture.chartData.series.Clear();
            ezChartForCapture.chartData.categories.Clear();
        }
        
        /// <summary>
        /// The wait ends only when the result or skip callback sets therapyDataFetched. A parse
        /// error or a response with ok false leaves the data null. The payload is split into
        /// tab-separated records.
        /// </summary>
        public IEnumerator ConfigureAndCaptureOverview(string patientId, Transform parent, Action onDiscard, Action<byte[]> onCaptureComplete) {
            string[] rawTherapySessionData = null;
            bool therapyDataFetched = false;
            // Three callbacks: the result lambda parses the reply, onDiscard is passed through
            // unchanged, and onSkip marks the fetch finished with no data.
            LocationPointer.connectionTimeoutHandler.ListTherapySessions(patientId, parent,
                (string webResult) => {
                    Debug.Log("Overview data received.");
                    try {
                        var data = JObject.Parse(webResult);
                        if ((bool)data["ok"])
                            rawTherapySessionData = ((string)data["payload"]).Split('\t');
                    }
                    catch (JsonException error) { Debug.LogError(error); }
                    finally { therapyDataFetched = true; }
                }, onDiscard, onSkip: delegate () {
                    rawTherapySessionData = null;
                    therapyDataFetched = true;
                }
            );
            yield return new WaitUntil(() => therapyDataFetched);
            // May get null when the fetch failed or was skipped; a null list returned here ends
            // the coroutine with a null image.
            List<ChartConfigurationHelper.GameOverviewData> dataPoints = ChartConfigurationHelper.ProcessTherapyDataForOverviewChart(rawTherapySessionData);
            if (dataPoints == null) {
                Debug.Log("No OverviewData available, not capturing Overview Chart");
                // The caller still gets its completion callback, with null, so it can go on
                // without an overview image.
                onCaptureComplete.Invoke(null);
                yield break;
            }

            // Unlike the other chart paths, this method does not call ResetChartCapture before the
            // chart is configured.
            ChartConfigurationHelper.ConfigureChartForOverview(ezChartForCapture, dataPoints);

            // Gives the chart one frame to apply its new configuration before the capture
            // coroutine starts.
            yield return null;
            yield return CaptureChartForPdf(onCaptureComplete);
        }

        /// <summary>
        /// Fills the shared chart with one series set for the given assessment type and one
        /// category per session, then fits the axes and redraws. It does not capture; a later
        /// CaptureChartForPdf does that.
        /// </summary>
        public void ConfigureAndDisplayChart(AssessmentAnalysisElement assessmentAnalysis, AssessmentType assessmentType) {
            ResetChartCapture("ConfigureAndDisplayChart start");
            List<AssessmentAnalysisSessionResult> sessions = assessmentAnalysis.data;
            // The second argument is fixed at 0 for every assessment type here.
            string yAxisTitle = ReportLocalizedStrings.GetYAxisTitle(assessmentAnalysis.type, 0);
            // Reaches the options through GetComponent rather than the cached chartOptions field.
            ezChartForCapture.GetComponent<ChartOptions>().yAxis.title = yAxisTitle;
            // Only mCTSIB, Stepping, FiveTimesSitToStand and ROMCOP add series; None,
            // Stabilometry, LimitsOfStability and Symmetry only log a warning, so the chart gets
            // categories but no series and SetChartAxes picks its no-data range.
            switch (assessmentType) {
                case AssessmentType.None:
                    Debug.LogWarning("AssessmentType cannot be None!");
                    break;
                case AssessmentType.Stabilometry:
                    Debug.LogWarning("ConfigureAndDisplayChart unspecified for Stabilometry!");
                    break;
                case AssessmentType.LimitsOfStability:
                    Debug.LogWarning("ConfigureAndDisplayChart unspecified for Limits of Stability!");
                    break;
                case AssessmentType.mCTSIB:
                    ChartConfigurationHelper.AddResultsOfMCTSIB(sessions, ezChartForCapture, _stringTable.GetEntry("Legend_mCTSIB_Score").GetLocalizedString());
                    break;
                case AssessmentType.Symmetry:
                    Debug.LogWarning("ConfigureAndDisplayChart unspecified for Symmetry!");
                    break;
                case AssessmentType.Stepping:
                    ChartConfigurationHelper.AddResultsOfStepping(sessions, ezChartForCapture, _stringTable.GetEntry("Legend_Stepping_Tempo").GetLocalizedString());
                    break;
                case AssessmentType.FiveTimesSitToStand:
                    ChartConfigurationHelper.AddResultsOfFiveTimesSitToStand(sessions, ezChartForCapture, _stringTable.GetEntry("Legend_FTSTS_Time").GetLocalizedString());
                    break;
                case AssessmentType.ROMCOP:
                    // Two legends in this fixed order, ML first and AP second, for the two ROMCOP
                    // series.
                    string[] legendTitles = { _stringTable.GetEntry("Legend_ROMCOP_MLData").GetLocalizedString(), _stringTable.GetEntry("Legend_ROMCOP_APData").GetLocalizedString() };
                    ChartConfigurationHelper.AddResultsOfROMCOP(sessions, ezChartForCapture, legendTitles);
                    break;
                default:
                    Debug.LogError($"ConfigureAndDisplayChart Unknown AssessmentType!");
                    break;
            }
            // One x category per session, in list order; for example three sessions give three
            // date labels, whatever series the switch added.
            foreach (var session in sessions) {
                ezChartForCapture.chartData.categories.Add(session.GetDateTimeString());
            }
            // Must run after the series are added, because it picks the axis mode from the plotted
            // values.
            SetChartAxes();
            ezChartForCapture?.UpdateChart();
        }
        
        /// <summary>
        /// Fetches one session's raw stabilometry data, then makes four images in a fixed order:
        /// hard surface eyes open, hard eyes closed, soft eyes open, soft eyes closed. Each image
        /// is written into its own field of imageData through a lambda.
        /// </summary>
        public IEnumerator GenerateAndCaptureStabilometry(string sessionId, ReportImageData.StabilometryImageData imageData, Transform parent, Action onDiscard) {
            bool apiCallComplete = false;
            StabilometryRawDataPayload rawDataPayload = null;
            LocationPointer.connectionTimeoutHandler.GetCompleteAssessmentSession(sessionId, parent, (string webResult) => {
                Debug.Log("Stabilometry data received.");
                try {
                    var root = JObject.Parse(webResult);
                    if ((bool)root["ok"]) {
                        // rawPayload holds a JSON string inside the JSON reply, so it is
                        // deserialized a second time into the typed payload.
                        rawDataPayload = JsonConvert.DeserializeObject<StabilometryRawDataPayload>((string)root["rawPayload"]);
                    }
                }
                catch (JsonException error) { 
                    Debug.LogError(error);  
                }
                finally {
                    apiCallComplete = true; 
                }
            }, onDiscard, onSkip: () => {
                rawDataPayload = null;
                apiCallComplete = true;
            });
            // Waits until the result or skip callback sets the flag.
            yield return new WaitUntil(() => apiCallComplete);
            if (rawDataPayload == null) {
                Debug.LogWarning($"Error retrieving Stabilometry rawDataPayload: <{rawDataPayload}>");
                imageData = new ReportImageData.StabilometryImageData();
                yield break;
            }
            // Each wait runs a whole create, draw, capture and destroy cycle, so only one prefab
            // instance exists at a time.
            yield return GenerateAndCaptureStabilometryImage(rawDataPayload.SolidSurfaceEyesOpen, (bytes) => imageData.eyesOpenHardSurface = bytes);
            // A spare frame between images lets the Destroy of the previous instance, which Unity
            // defers to the end of the frame, take effect.
            yield return null;
            yield return GenerateAndCaptureStabilometryImage(rawDataPayload.SolidSurfaceEyesClosed, (bytes) => imageData.eyesClosedHardSurface = bytes);
            yield return null;
            yield return GenerateAndCaptureStabilometryImage(rawDataPayload.SoftSurfaceEyesOpen, (bytes) => imageData.eyesOpenSoftSurface = bytes);
            yield return null;
            yield return GenerateAndCaptureStabilometryImage(rawDataPayload.SoftSurfaceEyesClosed, (bytes) => imageData.eyesClosedSoftSurface = bytes);
            yield return null;
        }

        /// <summary>
        /// Makes one stabilometry prefab under the capture canvas, draws the positions, captures a
        /// square PNG, then clears and destroys the instance before giving the bytes to onComplete.
        /// </summary>
        public IEnumerator GenerateAndCaptureStabilometryImage(List<LoggedPosition> loggedPositions, Action<byte[]> onComplete) {

                yield return null;
                _analysisGraph = Instantiate(_stabilometryAnalysisImagesPrefab, chartCaptureCanvasGO.transform);

                yield return ShowStabilometryGraph(_analysisGraph.GetComponent<StabilometryGraph>(),
                                                    loggedPositions);
                byte[] capturedImageBytes = null;
                // The capture sets the local through its callback, so capturedImageBytes stays
                // null if the capture could not run.
                yield return CaptureSquareGraphForPdf(_analysisGraph, (byte[] bytes) => capturedImageBytes = bytes);

                // Data is cleared before Destroy, while the component can still be reached.
                _analysisGraph.GetComponent<StabilometryGraph>().ClearData();
                Destroy(_analysisGraph);
                // Waits one frame so the destroyed instance is gone before the caller starts the
                // next image.
                yield return null;
                onComplete?.Invoke(capturedImageBytes);
        }
        
        /// <summary>
        /// Like the stabilometry path, but needs both the processed payload and the raw payload
        /// from one reply and makes a single image.
        /// </summary>
        public IEnumerator GenerateAndCaptureLoS(string sessionId, Action<byte[]> onComplete, Transform parent, Action onDiscard) {
            bool apiCallComplete = false;
            LoSPayload dataPayload = null;
            LoSRawDataPayload rawDataPayload = null;
            LocationPointer.connectionTimeoutHandler.GetCompleteAssessmentSession(sessionId, parent, (string webResult) => {
                Debug.Log("LoS data received.");
                try {
                    var root = JObject.Parse(webResult);
                    if ((bool)root["ok"]) {
                        // payload and rawPayload are both JSON strings inside the reply,
                        // deserialized into two separate types.
                        dataPayload = JsonConvert.DeserializeObject<LoSPayload>((string)root["payload"]);
                        rawDataPayload = JsonConvert.DeserializeObject<LoSRawDataPayload>((string)root["rawPayload"]);
                    }
                }
                catch (JsonException error) {
                    Debug.LogError(error);
                }
                finally {
                    apiCallComplete = true;
                }
            }, onDiscard, onSkip: () => {
                dataPayload = null;
                rawDataPayload = null;
                apiCallComplete = true;
            });
            yield return new WaitUntil(() => apiCallComplete);
            // If either payload is missing, no prefab is made and the callback gets null.
            if (dataPayload == null || rawDataPayload == null) {
                Debug.LogWarning($"Error retrieving Los Payload: dataPayload: <{dataPayload}>, rawDataPayload: <{rawDataPayload}>");
                onComplete?.Invoke(null);
                yield break;
            }
            _graphImage = Instantiate(_limitsOfStabilityGraphPrefab, chartCaptureCanvasGO.transform);

            yield return ShowLimitsOfStabilityImages(_graphImage.GetComponent<LimitsOfStabilityGraph>(),
                                                     dataPayload,
                                                     rawDataPayload);
            // A fixed five second wait in real time, so it still passes when Time.timeScale is
            // zero; the graph stays in place until the capture.
            yield return new WaitForSecondsRealtime(5);
            byte[] imageBytes = null;
            yield return CaptureSquareGraphForPdf(_graphImage,  (byte[] bytes) => imageBytes = bytes);

            _graphImage.GetComponent<LimitsOfStabilityGraph>().ClearData();
            Destroy(_graphImage);
            onComplete?.Invoke(imageBytes);
        }

        /// <summary>
        /// Turns the capture canvas on, draws the positions after a frame, waits two more
        /// end-of-frame points, then turns the canvas off. The capture method turns the canvas back
        /// on.
        /// </summary>
        private IEnumerator ShowStabilometryGraph(StabilometryGraph displayGraph, List<LoggedPosition> loggedPositions) {
            // With null positions nothing is drawn, yet the caller still captures the empty
            // prefab.
            if (loggedPositions != null) {
                chartCaptureCanvasGO?.SetActive(true);
                // Draws only after one frame has passed since the canvas was turned on.
                yield return null;
                // draw graph after loading completes
                displayGraph.FillDataInstantly(loggedPositions);
                yield return new WaitForEndOfFrame();
                yield return null;
                yield return new WaitForEndOfFrame();
                chartCaptureCanvasGO?.SetActive(false);
            }
            else {
                Debug.LogWarning($"Stabilometry Graph not drawn, data missing: rawDataPayload: <{loggedPositions}>");
            }
        }

        /// <summary>
        /// Same show, draw and hide order as the stabilometry graph, using the first entry of each
        /// payload's limitsSessions. Both lists need at least one entry, or indexing at 0 throws.
        /// </summary>
        private IEnumerator ShowLimitsOfStabilityImages(LimitsOfStabilityGraph displayGraph, LoSPayload dataPayload, LoSRawDataPayload rawDataPayload) {
            chartCaptureCanvasGO?.SetActive(true);
            yield return null;
            displayGraph.FillDataInstantly(dataPayload.limitsSessions[0], rawDataPayload.limitsSessions[0]);
            yield return new WaitForEndOfFrame();
            yield return null;
            yield return new WaitForEndOfFrame();
            chartCaptureCanvasGO?.SetActive(false);
        }
        
        /// <summary>
        /// Sets the shared chart up as a two-bar chart of left and right percentages and returns an
        /// action that puts back the axis, bar and legend settings it changed. The caller must run
        /// that action after capture, or the next chart keeps these overrides.
        /// </summary>
        public Action ConfigureAndDisplaySymmetryChart(SymmetryReportData symmetryResults) {
            // Configuring the chart to send it to be saved as PNG.
            // First reset any plot data from before
            ResetChartCapture("ConfigureAndDisplaySymmetryChart start");
            // The old Y range is read before the fixed 0 to 100 range is written, so the restore
            // action gets the earlier values.
            var coYAxisMin = ezChartForCapture.chartOptions.yAxis.min;
            var coYAxisMax = ezChartForCapture.chartOptions.yAxis.max;
            ezChartForCapture.chartOptions.yAxis.min = 0;
            ezChartForCapture.chartOptions.yAxis.max = 100;
            List<Data> symmetryResultsData = new List<Data>();
            // Left goes in first and right second; the category labels below read the values back
            // by these indices.
            symmetryResultsData.Add(new Data(symmetryResults.left));
            symmetryResultsData.Add(new Data(symmetryResults.right));
            ezChartForCapture.chartData.series
                .Add(new Series {
                    show = true,
                    colorIndex = 0,
                    data = symmetryResultsData
                });
            // The label shows the value with two decimals; for example a left value of 47.5 gives
            // the short left text, then ": 47.50%".
            ezChartForCapture.chartData.categories.Add($"{_stringTable.GetEntry("Symmetry_Left_Short").GetLocalizedString()}: {symmetryResultsData[0].value:F2}%");
            ezChartForCapture.chartData.categories.Add($"{_stringTable.GetEntry("Symmetry_Right_Short").GetLocalizedString()}: {symmetryResultsData[1].value:F2}%");

            // Every option changed below is saved first so that the returned closure can write it
            // back.
            var coXAxisEnableAxisLine = ezChartForCapture.chartOptions.xAxis.enableAxisLine;
            var coXAxisEnableGridLine = ezChartForCapture.chartOptions.xAxis.enableGridLine;
            var coXAxisEnableTick = ezChartForCapture.chartOptions.xAxis.enableTick;
            var coXAxislabelFont = ezChartForCapture.chartOptions.xAxis.labelOption.fontSize;
            var coYAxisEnableLabel = ezChartForCapture.chartOptions.yAxis.enableLabel;
            var coYAxisEnableAxisLine = ezChartForCapture.chartOptions.yAxis.enableAxisLine;
            var coYAxisAutoAxisValues = ezChartForCapture.chartOptions.yAxis.autoAxisValues;
            var coPlotBarWidth = ezChartForCapture.chartOptions.plotOptions.barChartOption.barWidth;
            var coLegendEnabled = ezChartForCapture.chartOptions.legend.enable;

            ezChartForCapture.chartOptions.xAxis.enableAxisLine = false;
            ezChartForCapture.chartOptions.xAxis.enableGridLine = false;
            ezChartForCapture.chartOptions.xAxis.enableTick = false;
            ezChartForCapture.chartOptions.xAxis.labelOption.fontSize = 50;
            ezChartForCapture.chartOptions.yAxis.enableLabel = false;
            ezChartForCapture.chartOptions.yAxis.enableAxisLine = false;
            // Auto values are off so the fixed 0 to 100 range holds; SetChartAxes is not called
            // here, since it would turn auto values back on for data that varies.
            ezChartForCapture.chartOptions.yAxis.autoAxisValues = false;
            ezChartForCapture.chartOptions.plotOptions.barChartOption.barWidth = 250;
            ezChartForCapture.chartOptions.legend.enable = false;

            // The canvas is left on; a later capture method turns it off when it finishes.
            chartCaptureCanvasGO?.SetActive(true);
            ezChartForCapture?.UpdateChart();
            // The closure restores options only; the two series points and categories stay until
            // the next ResetChartCapture.
            return () => {
                ezChartForCapture.chartOptions.xAxis.enableAxisLine = coXAxisEnableAxisLine;
                ezChartForCapture.chartOptions.xAxis.enableGridLine = coXAxisEnableGridLine;
                ezChartForCapture.chartOptions.xAxis.enableTick = coXAxisEnableTick;
                ezChartForCapture.chartOptions.xAxis.labelOption.fontSize = coXAxislabelFont;
                ezChartForCapture.chartOptions.yAxis.enableLabel = coYAxisEnableLabel;
                ezChartForCapture.chartOptions.yAxis.enableAxisLine = coYAxisEnableAxisLine;
                ezChartForCapture.chartOptions.yAxis.autoAxisValues = coYAxisAutoAxisValues;
                ezChartForCapture.chartOptions.plotOptions.barChartOption.barWidth = coPlotBarWidth;
                ezChartForCapture.chartOptions.legend.enable = coLegendEnabled;
                ezChartForCapture.chartOptions.yAxis.min = coYAxisMin;
                ezChartForCapture.chartOptions.yAxis.max = coYAxisMax;
            };
        }

        /// <summary>
        /// Finds the smallest and largest values among shown points in shown series, then picks one
        /// of three axis setups: no data, one flat value, or a real range.
        /// </summary>
        private void SetChartAxes() {
            float minValue = float.MaxValue;
            float maxValue = float.MinValue;
            bool hasValidData = false;
            if (ezChartForCapture.chartData.series != null) {
                foreach (Series s in ezChartForCapture.chartData.series) {
                    if (s.show && s.data != null) {
                        foreach (Data d in s.data) {
                            if (d.show) {
                                // The first shown point sets both bounds, so the MaxValue and
                                // MinValue starting values are never used as bounds.
                                if (!hasValidData) {
                                    minValue = d.value;
                                    maxValue = d.value;
                                    hasValidData = true;
                                }
                                else {
                                    if (d.value < minValue) minValue = d.value;
                                    if (d.value > maxValue) maxValue = d.value;
                                }
                            }
                        }
                    }
                }
            }
            // No shown point at all, for example an assessment type with no series added, gives a
            // fixed Y range of 0 to 1.
            if (!hasValidData) {
                // No visible data points: use a fixed 0-1 Y-axis and keep the labels visible
                ezChartForCapture.chartOptions.yAxis.autoAxisValues = false;
                ezChartForCapture.chartOptions.yAxis.min = 0;
                ezChartForCapture.chartOptions.yAxis.max = 1;
                ezChartForCapture.chartOptions.yAxis.enableLabel = true;

                // set X values 
                if (ezChartForCapture.chartData.categories.Count == 0) {
                    ezChartForCapture.chartOptions.xAxis.min = 0;
                    ezChartForCapture.chartOptions.xAxis.max = 0;
                    ezChartForCapture.chartOptions.xAxis.autoAxisValues = false;
                }
                ezChartForCapture.chartOptions.xAxis.enableLabel = true;
                Debug.Log("CurrentReport: No actual data, setting Y-axis to 0-1 and X-axis to 0.");

            }
            else if (minValue == maxValue) {
                // Flat line: pad the Y-axis range around the single value.
                ezChartForCapture.chartOptions.yAxis.autoAxisValues = false;
                ezChartForCapture.chartOptions.xAxis.autoAxisValues = true;
                ezChartForCapture.chartOptions.yAxis.min = minValue - 0.1f;
                ezChartForCapture.chartOptions.yAxis.max = maxValue + 0.1f;
                ezChartForCapture.chartOptions.yAxis.enableLabel = true;
                ezChartForCapture.chartOptions.xAxis.enableLabel = true;
                Debug.Log($"CurrentReport: All data points same value. Setting Y-axis min/max to {minValue - 0.1f}/{maxValue + 0.1f}.");
            }
            else {
                // Has valid data: enable auto axis and ensure visibility
                ezChartForCapture.chartOptions.yAxis.autoAxisValues = true;
                ezChartForCapture.chartOptions.xAxis.autoAxisValues = true;
                ezChartForCapture.chartOptions.yAxis.enableLabel = true;
                ezChartForCapture.chartOptions.xAxis.enableLabel = true;
                Debug.Log("CurrentReport: Valid data range. Enabling auto axis values.");
            }
        }

        /// <summary>
        /// Captures the whole render texture of the shared chart. The blocker and canvas are shown,
        /// the camera renders into chartRenderTexture, and the pixels are read into an RGBA32
        /// texture of the same size and encoded as PNG. Blocker and canvas are hidden again before
        /// the callback.
        /// </summary>
        public IEnumerator CaptureChartForPdf(Action<byte[]> onCaptureComplete) {
            // Ensure PNGBytes are available for each view after process completes
            capturedBytes = null;
            // Returns early with null if there is no chart, before the blocker or canvas are ever
            // turned on.
            if (ezChartForCapture == null) { 
                onCaptureComplete?.Invoke(null);
                yield break;
            }
            if (screenBlockerGO != null)
                screenBlockerGO.SetActive(true);
            if (chartCaptureCanvasGO != null)
                chartCaptureCanvasGO.SetActive(true);

            yield return null; // Wait for UI to update if needed
            // If the camera or the render texture is unset, no pixels are read and the callback
            // gets the null set at the start.
            if (chartCaptureCamera != null && chartRenderTexture != null) {
                chartCaptureCamera.Render(); // Render the camera just before capturing
                // Two end-of-frame waits come before the read: one after the manual Render, and
                // one after the camera is pointed at the texture and turned on.
                yield return new WaitForEndOfFrame();
                chartCaptureCamera.targetTexture = chartRenderTexture;
                chartCaptureCamera.enabled = true;
                yield return new WaitForEndOfFrame();

                Texture2D tex = new Texture2D(chartRenderTexture.width, chartRenderTexture.height, TextureFormat.RGBA32, false);
                // ReadPixels copies from whichever RenderTexture is active, so it is set just for
                // the read and cleared straight after.
                RenderTexture.active = chartRenderTexture;
                tex.ReadPixels(new Rect(0, 0, chartRenderTexture.width, chartRenderTexture.height), 0, 0);
                // Apply pushes the read pixels into the texture before EncodeToPNG.
                tex.Apply();
                RenderTexture.active = null;
                chartCaptureCamera.enabled = false;

                //Duplicate call to fix intermittent problem in Progress Report Chart capture
                chartCaptureCamera.enabled = false;

                capturedBytes = tex.EncodeToPNG();
                // The PNG bytes are already made, so the temporary texture is destroyed to release
                // it.
                Destroy(tex);
            }
            if (chartCaptureCanvasGO != null)
                chartCaptureCanvasGO.SetActive(false);
            if (screenBlockerGO != null)
                screenBlockerGO.SetActive(false);
            onCaptureComplete?.Invoke(capturedBytes);
        }
        
        /// <summary>
        /// Captures only the area of one graph object. The graph is moved so that it covers the
        /// part of the render texture read from (0,0), and a texture the size of the graph's rect
        /// is read from there. Unlike CaptureChartForPdf it does not clear capturedBytes first.
        /// </summary>
        public IEnumerator CaptureSquareGraphForPdf(GameObject graphGO, Action<byte[]> onCaptureComplete) {
            // Ensure PNGBytes are available for each view after process completes
            yield return null; // Wait for UI to update if needed
            if (screenBlockerGO != null)
                screenBlockerGO.SetActive(true);
            if (chartCaptureCanvasGO != null)
                chartCaptureCanvasGO.SetActive(true);
            // The graph object is needed as well, since its RectTransform gives the size and
            // position of the read.
            if (chartCaptureCamera != null && chartRenderTexture != null && graphGO != null) {
                chartCaptureCamera.Render(); // Render the camera just before capturing
                chartCaptureCamera.targetTexture = chartRenderTexture;
                chartCaptureCamera.enabled = true;
                RectTransform rt = graphGO.GetComponent<RectTransform>();
                // Offset equals half the size difference; for example an 800 by 800 graph on a
                // 1920 by 1080 canvas gets (-560, -140). With a centred anchor and pivot this puts
                // the graph's lower-left corner on the canvas's lower-left corner, where the read
                // starts.
                rt.anchoredPosition = new Vector2((rt.rect.width - chartCaptureCanvasGO.GetComponent<RectTransform>().rect.width)/2f, (rt.rect.height - chartCaptureCanvasGO.GetComponent<RectTransform>().rect.height)/2f);

                yield return new WaitForEndOfFrame();

                // Rect sizes are cut down to whole pixels for the texture size.
                Texture2D tex = new Texture2D((int)rt.rect.width, (int)rt.rect.height, TextureFormat.RGBA32, false);
                RenderTexture.active = chartRenderTexture;
                // Reads from (0,0), so the image is right only when the graph lines up with that
                // corner of the render texture.
                tex.ReadPixels(new Rect(0, 0, rt.rect.width, rt.rect.height), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                chartCaptureCamera.enabled = false;
                capturedBytes = tex.EncodeToPNG();
                Destroy(tex);
            }
            // Hides the capture canvas and the blocker in the reverse order they were shown,
            // whether or not a capture took place.
            if (chartCaptureCanvasGO != null)
                chartCaptureCanvasGO.SetActive(false);
            if (screenBlockerGO != null)
                screenBlockerGO.SetActive(false);
            onCaptureComplete?.Invoke(capturedBytes);
        }

    }
}
