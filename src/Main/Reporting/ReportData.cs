/*
 * Holds the report's non-image data and, for a patient, fetches and sorts that patient's
 * assessment sessions. The patient constructor passes three callbacks to ListAssessmentSessions:
 * ParseAssessmentSessions for the answer, onDiscard, and one that only sets ready.
 * ParseAssessmentSessions unwraps the ok/payload envelope and hands one JSON row per session to
 * FillAssessments. FillAssessments groups the rows by type, in date order, into assessmnets.
 * Because this runs in a callback, assessmnets is only complete once ready is true, and ready
 * means finished rather than succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assessments;
using Control;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Main.Reporting
{
    /// <summary>
    /// What the PDF report shows besides its images. The patient constructor loads the patient's
    /// assessment sessions; ready is set once the answer came or the request was skipped.
    /// </summary>
    public class ReportData
    {
        public Patient currentPatient;
        public string institutionName;
        public string institutionAddress;
        public string institutionCountry;
        public byte[] eyesOpenLogo;
        public byte[] eyesClosedLogo;
        public byte[] hardSurfaceLogo;
        public byte[] softSurfaceLogo;
        public byte[] footerEquioLogo;
        public byte[] footerEllevikLogo;
        /// <summary>
        /// Also set in finally, so it is true after a failed parse or after an answer whose ok is
        /// false.
        /// </summary>
        public bool ready;
        public AssessmentsData assessmnets = new AssessmentsData();

        /// <summary>
        /// Per assessment type: whether any session was done, and the sessions the report shows.
        /// First is the earliest session; last is the latest, only when there are two or more.
        /// </summary>
        public class AssessmentsData
        {
            /// <summary>
            /// Each Done flag is true exactly when at least one session of its type was found.
            /// </summary>
            public bool stabilometryBLDone;
            public AssessmentAnalysisSessionResult firstStabilometryBLData;
            public AssessmentAnalysisSessionResult lastStabilometryBLData;
            public bool limitsOfStabilityDone;
            public AssessmentAnalysisSessionResult firstLimitsOfStabilityData;
            public AssessmentAnalysisSessionResult lastLimitsOfStabilityData;
            public bool symmetryDone;
            public SymmetryReportData firstSymmetryData;
            public SymmetryReportData lastSymmetryData;
            public bool mCTSIBDone;
            public AssessmentAnalysisElement mCTSIBData;
            public bool steppingDone;
            public AssessmentAnalysisElement steppingData;
            public bool fiveTimesSitToStandDone;
            public AssessmentAnalysisElement fiveTimesSitToStandData;
            public bool rangeOfMotionCOPDone;
            public AssessmentAnalysisElement rangeOfMotionCOPData;
        }

        /// <summary>
        /// No patient and nothing done: ready at once.
        /// </summary>
        public ReportData()
        {
            // currentPatient stays null, which the report header prints as no patient.
            ready = true;
        }

        /// <summary>
        /// patient must not be null, since its id is read to build the request.
        /// </summary>
        public ReportData(Patient patient, Transform parent, Action onDiscard)
        {
            currentPatient = patient;
            LocationPointer.connectionTimeoutHandler.ListAssessmentSessions(patient.id, parent, ParseAssessmentSessions, onDiscard, () => ready = true);
        }

        private void ParseAssessmentSessions(string webResult)
        {
            try
            {
                JObject root = JObject.Parse(webResult);
                // When ok is false, the payload is ignored and assessmnets keeps its empty
                // defaults.
                if ((bool)root["ok"])
                    FillAssessments(((string)root["payload"]).Split('\t').Select(JObject.Parse));
            }
            catch (JsonException error)
            {
                // Only JsonException is caught here. A dateTime that DateTime.Parse rejects throws
                // FormatException past this block, though finally still sets ready.
                Debug.LogError(error);
            }
            finally
            {
                ready = true;
            }
        }

        private void FillAssessments(IEnumerable<JObject> rows)
        {
            // A scenario that does not parse as an AssessmentType is filed under None, which
            // nothing below reads. Sorting by dateTime before ToLookup keeps each group oldest
            // first. Looking up a type with no rows gives an empty sequence, not an error.
            ILookup<AssessmentType, AssessmentAnalysisSessionResult> sessions = rows
                .Select(row => (type: Enum.TryParse((string)row["assessmentScenario"], out AssessmentType type) ? type : AssessmentType.None,
                    session: new AssessmentAnalysisSessionResult
                    {
                        sessionId = (string)row["id"],
                        dateTime = DateTime.Parse((string)row["dateTime"], CultureInfo.InvariantCulture),
                        result = JObject.Parse((string)row["resultJsonData"])
                    }))
                .OrderBy(entry => entry.session.dateTime)
                .ToLookup(entry => entry.type, entry => entry.session);

            List<AssessmentAnalysisSessionResult> stabilometry = sessions[AssessmentType.Stabilometry].ToList();
            assessmnets.stabilometryBLDone = stabilometry.Count > 0;
            (assessmnets.firstStabilometryBLData, assessmnets.lastStabilometryBLData) = FirstAndLast(stabilometry);

            List<AssessmentAnalysisSessionResult> limitsOfStability = sessions[AssessmentType.LimitsOfStability].ToList();
            assessmnets.limitsOfStabilityDone = limitsOfStability.Count > 0;
            (assessmnets.firstLimitsOfStabilityData, assessmnets.lastLimitsOfStabilityData) = FirstAndLast(limitsOfStability);

            List<SymmetryReportData> symmetry = sessions[AssessmentType.Symmetry]
                .Select(session => new SymmetryReportData { left = (float)session.result["left"], right = (float)session.result["right"] }).ToList();
            assessmnets.symmetryDone = symmetry.Count > 0;
            (assessmnets.firstSymmetryData, assessmnets.lastSymmetryData) = FirstAndLast(symmetry);

            // These four types keep every session in date order, not only the first and last.
            AssessmentAnalysisElement Element(AssessmentType type) => new AssessmentAnalysisElement { type = type, data = sessions[type].ToList() };
            assessmnets.mCTSIBData = Element(AssessmentType.mCTSIB);
            assessmnets.mCTSIBDone = assessmnets.mCTSIBData.data.Count > 0;
            assessmnets.steppingData = Element(AssessmentType.Stepping);
            assessmnets.steppingDone = assessmnets.steppingData.data.Count > 0;
            assessmnets.fiveTimesSitToStandData = Element(AssessmentType.FiveTimesSitToStand);
            assessmnets.fiveTimesSitToStandDone = assessmnets.fiveTimesSitToStandData.data.Count > 0;
            assessmnets.rangeOfMotionCOPData = Element(AssessmentType.ROMCOP);
            assessmnets.rangeOfMotionCOPDone = assessmnets.rangeOfMotionCOPData.data.Count > 0;
        }

        private static (T first, T last) FirstAndLast<T>(List<T> items) where T : class
        {
            // For [A] this gives (A, null), for [A, B, C] it gives (A, C), and for an empty list
            // it gives (null, null); sessions in between are dropped.
            return (items.FirstOrDefault(), items.Count > 1 ? items[items.Count - 1] : null);
        }
    }
}
