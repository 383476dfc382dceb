/*
 * Builds a PDF patient report from assessment results and chart images and writes it to disk, with
 * the work spread across frames by a Unity coroutine. A public entry point starts one run at a
 * time, guarded by a busy flag. Each run shows a loading indicator and opens an external loading
 * context on the connection timeout handler. With no valid current patient, a report without
 * charts is produced at once. Otherwise it waits for ReportData to be ready, captures each
 * assessment chart in turn through ChartCaptureManager, then adds institution details and logos,
 * renders the PDF bytes and saves them. The busy flag also acts as a cancel signal: the discard
 * callback clears it, and each stage checks it before going on.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections;
using Assessments;
using Control;
using Diagnostic;
using QuestPDF.Fluent;

namespace Main.Reporting
{
    public class ReportGenerator : MonoBehaviour
    {
        /// <summary>
        /// Optional. Every use is null-checked, so a report is still produced without it. When it
        /// is set, it must carry a LoadingTextController component, because the result of
        /// GetComponent is used without a check.
        /// </summary>
        [SerializeField]
        private GameObject loadingIndicator;
        /// <summary>
        /// True from the start of the coroutine until the finally block or the discard callback
        /// clears it. Besides blocking re-entry, the capture stages read it as a cancel flag.
        /// Clearing it mid-run stops further captures and skips the PDF.
        /// </summary>
        private bool isGeneratingReport = false;

        public void GenerateAndSaveReport()
        {
            // Repeated calls during a run are ignored, so only one coroutine uses the shared chart
            // capture objects and this flag at a time.
            if (isGeneratingReport)
                return;

            StartCoroutine(GenerateReportCoroutine());
        }

        private IEnumerator GenerateReportCoroutine()
        {
            // The flag is set before the first yield, so a second call in the same frame is
            // already rejected.
            isGeneratingReport = true;

            if (loadingIndicator != null)
            {
                loadingIndicator.SetActive(true);
                loadingIndicator.GetComponent<LoadingTextController>()
                    .BeginSequence(false);
            }

            // Paired with EndExternalLoadingContext in the finally block, so every way out of the
            // try reaches the matching End call.
            LocationPointer.connectionTimeoutHandler
                .BeginExternalLoadingContext();
            // Waiting until the frame has finished rendering lets the loading indicator appear on
            // screen before the synchronous work that follows.
            yield return new WaitForEndOfFrame();

            // Iterator blocks allow yield return inside try-finally but not inside try-catch. The
            // finally runs both on yield break and on normal completion, so the flag, indicator
            // and loading context are restored either way.
            try
            {
                // This check comes before the patient check, so even the placeholder report, which
                // needs no charts, is refused when the manager is missing.
                if (ChartCaptureManager.Instance == null)
                {
                    UnityEngine.Debug.LogError(
                        "ReportGenerator: ChartCaptureManager not found in the scene!"
                    );
                    yield break;
                }

                // A patient object with a null or empty id counts as missing, because the real
                // path uses the id to look up chart sessions.
                if (
                    LocationPointer.currentPatient == null ||
                    string.IsNullOrEmpty(LocationPointer.currentPatient.id)
                )
                {
                    GeneratePlaceholderReport();
                }
                else
                {
                    // Yielding the nested enumerator makes Unity run GenerateRealReport to its end
                    // before the finally block executes.
                    yield return GenerateRealReport();
                }
            }
            finally
            {
                LocationPointer.connectionTimeoutHandler
                    .EndExternalLoadingContext();

                if (loadingIndicator != null)
                    loadingIndicator.SetActive(false);

                // The flag is reset here as well as in onDiscard, so it ends up false whichever
                // way the run finishes.
                isGeneratingReport = false;
            }
        }

        private void GeneratePlaceholderReport()
        {
            UnityEngine.Debug.LogWarning(
                "ReportGenerator: No valid current patient or patient ID. " +
                "PDF will have placeholder training info and no assessment graphs."
            );

            // The parameterless constructor loads no assessment data. currentPatient may still be
            // null, or a patient with an empty id.
            ReportData data = new ReportData();
            data.currentPatient = LocationPointer.currentPatient;

            // An empty image container: every chart field keeps its default value, so the PDF is
            // built without graphs.
            ReportImageData reportImageData = new ReportImageData();

            PopulateModelAndGeneratePdf(data, reportImageData);

        }

        private IEnumerator GenerateRealReport()
        {
            // Cancel hook passed to ReportData and to the capture calls. It clears the busy flag
            // and hides the indicator, but it does not stop the coroutine. The isGeneratingReport
            // checks after each wait turn it into an early exit. The trailing return has no
            // effect.
            Action onDiscard = () =>
            {
                isGeneratingReport = false;

                if (loadingIndicator != null)
                    loadingIndicator.SetActive(false);

                return;
            };

            // This constructor takes the patient, the menu transform and the discard hook.
            // Completion is signalled through data.ready, which is polled below.
            ReportData data = new ReportData(
                LocationPointer.currentPatient,
                LocationPointer.menuController.transform,
                onDiscard
            );

            string currentPatientId = LocationPointer.currentPatient.id;

            // Checks ready once per frame, so the coroutine stays here for as long as it remains
            // false.
            yield return new WaitUntil(() => data.ready);

            yield return new WaitForEndOfFrame();

            ReportImageData reportImageData = null;

            // Capture is skipped if onDiscard ran while the data was loading; reportImageData then
            // stays null.
            if (isGeneratingReport)
            {
                // The result comes back through a callback because an iterator cannot return a
                // value. If capture is cancelled, the callback never runs.
                yield return GenerateChartImages(
                    data,
                    result => reportImageData = result,
                    onDiscard
                );
            }

            // Checked again because onDiscard may have run during capture; in that case no PDF is
            // produced.
            if (isGeneratingReport)
            {
                PopulateModelAndGeneratePdf(data, reportImageData);
            }
        }

        /// <summary>
        /// Captures charts in a fixed order into one ReportImageData: overview, stabilometry,
        /// limits of stability, mCTSIB, symmetry, stepping, five times sit to stand, and range of
        /// motion COP. Before each stage it checks isGeneratingReport and stops silently once it is
        /// cleared, so onComplete runs only after every stage has finished. Assessments not marked
        /// done get their fields set to null and a warning logged.
        /// </summary>
        private IEnumerator GenerateChartImages(
            ReportData data,
            Action<ReportImageData> onComplete,
            Action onDiscard
        )
        {
            ReportImageData reportImageData = new ReportImageData();
            ChartCaptureManager chartCaptureManager = ChartCaptureManager.Instance;

            if (!isGeneratingReport)
                yield break;

            // The overview image bytes arrive through the lambda and are stored in overviewChart.
            yield return chartCaptureManager.ConfigureAndCaptureOverview(
                LocationPointer.currentPatient.id,
                LocationPointer.menuController.transform,
                onDiscard,
                bytes => reportImageData.overviewChart = bytes
            );

            if (!isGeneratingReport)
                yield break;

            // For assessments with two measurements, the first and last sessions are checked
            // separately. A missing last session still leaves the first image in place.
            if (data.assessmnets.stabilometryBLDone)
            {
                if (data.assessmnets.firstStabilometryBLData != null)
                {
                    yield return chartCaptureManager.
                        GenerateAndCaptureStabilometry(
                            data.assessmnets.firstStabilometryBLData.sessionId,
                            reportImageData.stabilometryFirstMeasurement,
                            LocationPointer.menuController.transform,
                            onDiscard
                        );
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "Stabilometry first measurement data not available"
                    );
                    reportImageData.stabilometryFirstMeasurement = null;
                }

                if (data.assessmnets.lastStabilometryBLData != null)
                {
                    yield return chartCaptureManager.
                        GenerateAndCaptureStabilometry(
                            data.assessmnets.lastStabilometryBLData.sessionId,
                            reportImageData.stabilometryFinalMeasurement,
                            LocationPointer.menuController.transform,
                            onDiscard
                        );
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "Stabilometry final measurement data not available"
                    );
                    reportImageData.stabilometryFinalMeasurement = null;
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Stabilometry data not available"
                );
                reportImageData.stabilometryFirstMeasurement = null;
                reportImageData.stabilometryFinalMeasurement = null;
            }

            // Checked between stages so a discard during a long capture stops the run before the
            // next chart is configured.
            if (!isGeneratingReport)
                yield break;

            if (data.assessmnets.limitsOfStabilityDone)
            {
                if (data.assessmnets.firstLimitsOfStabilityData != null)
                {
                    yield return chartCaptureManager
                        .GenerateAndCaptureLoS(
                            data.assessmnets.firstLimitsOfStabilityData.sessionId,
                            bytes =>
                                reportImageData.losFirstMeasurement = bytes,
                            LocationPointer.menuController.transform,
                            onDiscard
                        );
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "Limits of Stability first measurement image not available"
                    );
                    reportImageData.losFirstMeasurement = null;
                }

                if (data.assessmnets.lastLimitsOfStabilityData != null)
                {
                    yield return chartCaptureManager
                        .GenerateAndCaptureLoS(
                            data.assessmnets.lastLimitsOfStabilityData.sessionId,
                            bytes =>
                                reportImageData.losFinalMeasurement = bytes,
                            LocationPointer.menuController.transform,
                            onDiscard
                        );
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "Limits of Stability final measurement image not available"
                    );
                    reportImageData.losFinalMeasurement = null;
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Limits of Stability image data not available"
                );
                reportImageData.losFirstMeasurement = null;
                reportImageData.losFinalMeasurement = null;
            }

            if (!isGeneratingReport)
                yield break;

            // Lets a full frame render between one stage and the next, before the shared chart is
            // configured again.
            yield return new WaitForEndOfFrame();

            if (data.assessmnets.mCTSIBDone)
            {
                // The chart is configured for mCTSIB first, so that the following
                // CaptureChartForPdf call has that chart set up when it grabs the image.
                chartCaptureManager.
                    ConfigureAndDisplayChart(
                        data.assessmnets.mCTSIBData,
                        AssessmentType.mCTSIB
                    );

                yield return chartCaptureManager.CaptureChartForPdf(
                    bytes => reportImageData.mctsibChart = bytes
                );
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "mCTSIB data not available"
                );
                reportImageData.mctsibChart = null;
            }

            if (!isGeneratingReport)
                yield break;

            yield return new WaitForEndOfFrame();

            if (data.assessmnets.symmetryDone)
            {
                // The symmetry configure call returns an action that is run after each capture and
                // before the next configure call. It may be null, hence the null-conditional
                // invoke.
                Action restoreAction =
                    chartCaptureManager.
                        ConfigureAndDisplaySymmetryChart(
                            data.assessmnets.firstSymmetryData
                        );

                yield return chartCaptureManager.CaptureChartForPdf(
                    bytes => reportImageData.symmetryFirstMeasurement = bytes
                );

                restoreAction?.Invoke();

                if (data.assessmnets.lastSymmetryData != null)
                {
                    restoreAction =
                        chartCaptureManager.
                            ConfigureAndDisplaySymmetryChart(
                                data.assessmnets.lastSymmetryData
                            );

                    yield return chartCaptureManager.CaptureChartForPdf(
                        bytes => reportImageData.symmetryFinalMeasurement = bytes
                    );

                    restoreAction?.Invoke();
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "Symmetry final measurement data not available"
                    );
                    reportImageData.symmetryFinalMeasurement = null;
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Symmetry data not available"
                );
                reportImageData.symmetryFirstMeasurement = null;
                reportImageData.symmetryFinalMeasurement = null;
            }

            if (!isGeneratingReport)
                yield break;

            yield return new WaitForEndOfFrame();

            if (data.assessmnets.steppingDone)
            {
                chartCaptureManager.
                    ConfigureAndDisplayChart(
                        data.assessmnets.steppingData,
                        AssessmentType.Stepping
                    );

                yield return chartCaptureManager.CaptureChartForPdf(
                    bytes => reportImageData.steppingChart = bytes
                );
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Stepping data not available"
                );
                reportImageData.steppingChart = null;
            }

            if (!isGeneratingReport)
                yield break;

            yield return new WaitForEndOfFrame();

            if (data.assessmnets.fiveTimesSitToStandDone)
            {
                chartCaptureManager.
                    ConfigureAndDisplayChart(
                        data.assessmnets.fiveTimesSitToStandData,
                        AssessmentType.FiveTimesSitToStand
                    );

                yield return chartCaptureManager.CaptureChartForPdf(
                    bytes => reportImageData.ftstsChart = bytes
                );
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Five TimesSit To Stand data not available"
                );
                reportImageData.ftstsChart = null;
            }

            if (!isGeneratingReport)
                yield break;

            yield return new WaitForEndOfFrame();

            if (data.assessmnets.rangeOfMotionCOPDone)
            {
                chartCaptureManager.
                    ConfigureAndDisplayChart(
                        data.assessmnets.rangeOfMotionCOPData,
                        AssessmentType.ROMCOP
                    );

                yield return chartCaptureManager.CaptureChartForPdf(
                    bytes => reportImageData.romCopChart = bytes
                );
            }
            else
            {
                UnityEngine.Debug.LogWarning(
                    "Range Of Motion COP data not available"
                );
                reportImageData.romCopChart = null;
            }

            if (!isGeneratingReport)
                yield break;

            // Reached only when no stage was cancelled, so the caller gets a full set of fields,
            // with nulls for skipped assessments.
            onComplete?.Invoke(reportImageData);
        }

        /// <summary>
        /// Adds institution fields and logos to data, renders the PDF, and writes it to the
        /// Desktop, falling back to persistentDataPath. Failures in PDF generation, folder lookup
        /// and file writing are caught and logged rather than thrown, so the calling coroutine
        /// continues to its finally block.
        /// </summary>
        private void PopulateModelAndGeneratePdf(
            ReportData data,
            ReportImageData reportImageData
        )
        {
            data.institutionName = DBManager.completeInstitutionData.name;
            data.institutionAddress = DBManager.completeInstitutionData.address;
            data.institutionCountry = DBManager.completeInstitutionData.country;

            // Logos are loaded from StreamingAssets/Logos. The second argument is a label passed
            // to the helper along with the path. The two footer logos follow the same pattern.
            data.eyesOpenLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "eyesOpen.png"
                    ),
                    "Eyes Open"
                );

            data.eyesClosedLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "eyesClosed.png"
                    ),
                    "Eyes Closed"
                );

            data.hardSurfaceLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "hardSurface.png"
                    ),
                    "Hard Surface"
                );

            data.softSurfaceLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "softSurface.png"
                    ),
                    "Soft Surface"
                );

            data.footerEquioLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "Big_Equio_logo.png"
                    ),
                    "Equio"
                );

            data.footerEllevikLogo =
                ReportGeneratorHelper.LoadLogo(
                    Path.Combine(
                        Application.streamingAssetsPath,
                        "Logos",
                        "ellevik_logo.png"
                    ),
                    "Ellevik"
                );

            // In the real path, reportImageData is only non-null here, because a cancelled capture
            // never reaches this call.
            PDF_Report document = new PDF_Report(data, reportImageData);

            byte[] pdfBytes;

            try
            {
                // QuestPDF's parameterless GeneratePdf renders the whole document to a byte array
                // in memory, synchronously within this frame.
                pdfBytes = document.GeneratePdf();

                // An empty result is treated as failure and nothing is written, so no zero-length
                // file appears.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    UnityEngine.Debug.LogError(
                        "PopulateModelAndGeneratePdf: PDF generation returned " +
                        "null/empty bytes."
                    );
                    return;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError(
                    $"PopulateModelAndGeneratePdf: Error generating PDF bytes: {ex}"
                );
                return;
            }

            // Default folder, kept if the Desktop lookup throws or returns an empty string.
            string outputFolderPath = Application.persistentDataPath;

            try
            {
                string desktopPath = Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory
                );

                // GetFolderPath returns an empty string on platforms without a Desktop folder, so
                // an empty result is handled here as well as exceptions.
                if (!string.IsNullOrEmpty(desktopPath))
                    outputFolderPath = desktopPath;
                else
                    UnityEngine.Debug.LogWarning(
                        "PopulateModelAndGeneratePdf: Desktop path empty, using " +
                        "persistentDataPath."
                    );
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError(
                    "PopulateModelAndGeneratePdf: Could not get Desktop path: " +
                    $"{ex.Message}. Using persistentDataPath."
                );
            }

            // Used when there is no current patient or the name is blank, so all such reports
            // share one file name.
            string patientName = "unknown";

            if (data != null &&
                LocationPointer.currentPatient != null &&
                !string.IsNullOrWhiteSpace(
                    LocationPointer.currentPatient.nameSurname
                ))
            {
                patientName = LocationPointer.currentPatient.nameSurname;
            }

            // Splitting on each invalid file name character and joining with underscores replaces
            // every such character. For example, "Ana/Lee" becomes "Ana_Lee", and "a:/b" becomes
            // "a__b", since the empty piece between two adjacent separators is kept.
            string safeName = string.Join(
                "_",
                (patientName ?? "UnknownPatient").Split(Path.GetInvalidFileNameChars())
            );

            // The file name depends only on the patient, so a later report for the same patient
            // replaces the earlier file; WriteAllBytes overwrites any existing file.
            string fileName = $"EquioReport_{safeName}.pdf";
            string filePath = Path.Combine(outputFolderPath, fileName);

            // Logs the full target path so the saved report can be found when the Desktop fallback
            // was used.
            UnityEngine.Debug.Log(filePath);

            try
            {
                // Errors here are logged and not rethrown, so a failed save leaves only the log
                // entry.
                File.WriteAllBytes(filePath, pdfBytes);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError(
                    $"PopulateModelAndGeneratePdf: Error saving PDF to " +
                    $"{filePath}: {ex}"
                );
            }
        }
    }
}
