/*
 * Wraps each server endpoint as a coroutine that posts a form to baseApiUrl plus the endpoint
 * folder and script name. The device license, latest version and device version calls go through
 * TrySendApiRequest3Times, which repeats a request up to three times and hands null to its handler
 * after the last failure. Some methods unwrap the answer with Payload and deserialize it with
 * Json.NET, while the rest pass the raw answer text on. Each public method only builds its form
 * and returns an enumerator; nothing is sent until that enumerator is run as a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Control
{
    /// <summary>
    /// Sends each web API request. ConnectionTimeoutHandler starts these coroutines; every one runs
    /// through SendRequest, which posts the form, destroys the loading indicator it was handed when
    /// the request ends, and calls onFailure on a connection or HTTP error.
    /// </summary>
    public class DatabaseConnection : MonoBehaviour
    {
        /// <summary>
        /// The initializer copies ConnectionTimeoutHandler.BaseApiUrl when the component is
        /// created. Endpoints are appended with no separator, so a base ending in "/api/" gives
        /// "/api/equio/list_patients.php", and a base without the trailing slash runs the two parts
        /// together.
        /// </summary>
        public string baseApiUrl = ConnectionTimeoutHandler.BaseApiUrl;
        private const string ApiFolder = "equio/";
        /// <summary>
        /// UnityWebRequest.timeout is in seconds; with three attempts, a retried call can wait
        /// about 30 seconds before its handler gets null.
        /// </summary>
        private const int TimeoutSeconds = 10;

        /// <summary>
        /// Registers this instance as the one LocationPointer hands out; a second instance
        /// activated later would replace it.
        /// </summary>
        void Awake()
        {
            LocationPointer.databaseConnection = this;
        }

        private IEnumerator SendRequest(string endpoint, WWWForm form, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // The using block disposes the request after the handlers run, so the answer text has
            // to be read inside it, as both branches do.
            using (UnityWebRequest request = UnityWebRequest.Post(baseApiUrl + endpoint, form))
            {
                request.timeout = TimeoutSeconds;
                // Yielding the send operation suspends the coroutine until the request finishes,
                // fails or times out.
                yield return request.SendWebRequest();
                // The indicator goes before either callback, so a failure handler that opens a
                // retry popup does not show it over a loading text; Unity's null check also skips
                // an indicator already destroyed elsewhere.
                if (loadingPopup != null)
                    Destroy(loadingPopup);
                // Connection, HTTP and data-processing errors all take this branch. A server
                // answer with ok set to false still counts as success and reaches resultHandler.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"{endpoint}: {request.error}");
                    onFailure?.Invoke();
                }
                else
                {
                    // resultHandler may be null, as in CreateTherapySessionCoroutine, where a
                    // successful answer is dropped.
                    resultHandler?.Invoke(request.downloadHandler.text);
                }
            }
        }

        /// <summary>
        /// Names sit at even indexes and values at odd ones, so Form("patientId", "7", "flag",
        /// "True") adds patientId=7 and flag=True. The count must be even, and Form() gives an
        /// empty form.
        /// </summary>
        private static WWWForm Form(params string[] namesAndValues)
        {
            WWWForm form = new WWWForm();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                form.AddField(namesAndValues[i], namesAndValues[i + 1]);
            return form;
        }

        /// <summary>
        /// The payload of an answer, or null when ok is false.
        /// </summary>
        private static string Payload(string answer)
        {
            // The answer must be a JSON object with a boolean ok. The payload is read as a string,
            // so structured data arrives as JSON text inside that string and is parsed again by
            // the caller: {"ok":true,"payload":"{\"name\":\"A\"}"} gives {"name":"A"}.
            JObject root = JObject.Parse(answer);
            return (bool)root["ok"] ? (string)root["payload"] : null;
        }

        /// <summary>
        /// Each attempt gets fresh answer and failed flags and reuses the same form. The first
        /// attempt without a connection or HTTP error ends the loop, so the handler is called
        /// exactly once: with that attempt's text, or with null after three failures. No loading
        /// indicator or failure callback is involved, so callers learn of the failure only through
        /// null.
        /// </summary>
        public IEnumerator TrySendApiRequest3Times(string endpoint, WWWForm form, Action<string> resultHandler, string requestName)
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                string answer = null;
                bool failed = false;
                // Yielding the inner enumerator runs SendRequest to its end before the check
                // below.
                yield return SendRequest(endpoint, form, text => answer = text, () => failed = true, null);
                if (!failed)
                {
                    resultHandler?.Invoke(answer);
                    yield break;
                }
            }
            Debug.LogError($"{requestName}: no answer after 3 attempts.");
            resultHandler?.Invoke(null);
        }

        /// <summary>
        /// These methods are not iterators, so the form, including the clinician's fields, is built
        /// when the method is called rather than when the coroutine starts.
        /// </summary>
        public IEnumerator AuthenticateClinicianCoroutine(Clinician clinician, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "authenticate_clinician.php", Form("username", clinician.username, "password", clinician.password),
                resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator DoesClinicianExistCoroutine(Clinician clinician, string institutionId, Action<string> resultHandler, Action onFailure)
        {
            return SendRequest(ApiFolder + "does_clinician_exist.php", Form("username", clinician.username, "institutionId", institutionId),
                resultHandler, onFailure, null);
        }

        public IEnumerator CreateClinicianCoroutine(Clinician clinician, string institutionId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "create_clinician.php",
                Form("username", clinician.username, "password", clinician.password, "institutionId", institutionId),
                resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator GetInstitutionInformationCoroutine(string institutionId, Action<Institution> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // An answer with ok set to false gives the handler null, which differs from onFailure,
            // the path for a request that got no valid HTTP answer.
            return SendRequest(ApiFolder + "get_institution_information.php", Form("institutionId", institutionId), answer =>
            {
                string payload = Payload(answer);
                resultHandler?.Invoke(payload == null ? null : JsonConvert.DeserializeObject<Institution>(payload));
            }, onFailure, loadingPopup);
        }

        public IEnumerator CreatePatientCoroutine(Main.Patient patient, string institutionId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // The patient is sent as one JSON object holding id, nameSurname and
            // medicalDeviceProfileId.
            return SendRequest(ApiFolder + "create_patient.php", Form("institutionId", institutionId, "data", JsonConvert.SerializeObject(patient)),
                resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator UpdatePatientCoroutine(Main.Patient patient, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "update_patient.php", Form("data", JsonConvert.SerializeObject(patient)), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator DeletePatientCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "delete_patient.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator ListPatientsCoroutine(string institutionId, string medicalDeviceProfileId, Action<List<Main.Patient>> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // The payload holds one JSON patient per tab-separated part, so "{...}\t{...}" gives
            // two patients in that order. An answer with ok set to false gives an empty list
            // rather than null.
            return SendRequest(ApiFolder + "list_patients.php", Form("institutionId", institutionId, "medicalDeviceProfileId", medicalDeviceProfileId), answer =>
            {
                string payload = Payload(answer);
                resultHandler?.Invoke(payload == null ? new List<Main.Patient>()
                    : payload.Split('\t').Select(JsonConvert.DeserializeObject<Main.Patient>).ToList());
            }, onFailure, loadingPopup);
        }

        public IEnumerator ListPatientProgramsCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "list_patient_programs.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator CreatePatientProgramCoroutine(string patientId, Main.TherapyProgram program, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "create_patient_program.php", Form("patientId", patientId, "data", JsonConvert.SerializeObject(program)),
                resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator UpdatePatientProgramCoroutine(Main.TherapyProgram program, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "update_patient_program.php", Form("data", JsonConvert.SerializeObject(program)), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator DeletePatientProgramCoroutine(string programId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "delete_patient_program.php", Form("programId", programId), resultHandler, onFailure, loadingPopup);
        }

        /// <summary>
        /// SerializeObject uses the runtime type, so a ROMSessionResult also sends minAngle and
        /// maxAngle; the enums go as their names through StringEnumConverter.
        /// </summary>
        public IEnumerator CreateTherapySessionCoroutine(SessionResult result, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "create_therapy_session.php", Form("data", JsonConvert.SerializeObject(result)), null, onFailure, loadingPopup);
        }

        public IEnumerator GetNumberOfTherapySessionsCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "get_number_of_therapy_sessions.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator GetLastTherapySessionForROMCoroutine(string patientId, TherapyScenarios scenario, DeviceMode deviceMode, Action<ROMSessionResult> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // Enum ToString gives the member name, such as "Squat" or "Sitting", which is the same
            // text the StringEnumConverter would write.
            return SendRequest(ApiFolder + "get_last_therapy_session_for_rom.php",
                Form("patientId", patientId, "scenario", scenario.ToString(), "deviceMode", deviceMode.ToString()), answer =>
            {
                string payload = Payload(answer);
                resultHandler?.Invoke(payload == null ? null : JsonConvert.DeserializeObject<ROMSessionResult>(payload));
            }, onFailure, loadingPopup);
        }

        public IEnumerator ListTherapySessionsCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "list_therapy_sessions.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator GetNumberOfAssessmentSessionsCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "get_number_of_assessment_sessions.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator ListAssessmentSessionsCoroutine(string patientId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "list_assessment_sessions.php", Form("patientId", patientId), resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator GetCompleteAssessmentSessionCoroutine(string dataId, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "get_complete_assessment_session.php", Form("dataId", dataId), resultHandler, onFailure, loadingPopup);
        }

        /// <summary>
        /// The answer text is discarded: resultHandler runs on any successful HTTP answer, whatever
        /// ok holds.
        /// </summary>
        public IEnumerator CreateAssessmentSessionCoroutine(string patientID, string institutionID, string clinicianID, string assessmentScenario,
            string dateTime, string resultJsonData, string rawJsonData, Action resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "create_assessment_session.php",
                Form("patientID", patientID, "institutionID", institutionID, "clinicianID", clinicianID, "assessmentScenario", assessmentScenario,
                    "dateTime", dateTime, "resultJsonData", resultJsonData, "rawJsonData", rawJsonData),
                answer => resultHandler?.Invoke(), onFailure, loadingPopup);
        }

        /// <summary>
        /// This call and the next two go through the retry loop and take no failure callback or
        /// loading indicator.
        /// </summary>
        public IEnumerator GetDeviceLicenseCoroutine(string uniqueDeviceId, Action<string> resultHandler)
        {
            return TrySendApiRequest3Times(ApiFolder + "get_device_license.php", Form("uniqueDeviceId", uniqueDeviceId), resultHandler, "GetDeviceLicense");
        }

        public IEnumerator GetLatestAppVersionCoroutine(Action<string> resultHandler)
        {
            return TrySendApiRequest3Times(ApiFolder + "get_latest_app_version.php", Form(), resultHandler, "GetLatestAppVersion");
        }

        public IEnumerator UpdateDeviceVersionCoroutine(string uniqueDeviceId, string version, Action<string> resultHandler)
        {
            return TrySendApiRequest3Times(ApiFolder + "update_device_version.php", Form("uniqueDeviceId", uniqueDeviceId, "version", version),
                resultHandler, "UpdateDeviceVersion");
        }

        public IEnumerator UpdateDeviceServiceFlagCoroutine(string uniqueDeviceId, bool flag, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            // bool.ToString gives "True" or "False", capitalised.
            return SendRequest(ApiFolder + "update_device_service_flag.php", Form("uniqueDeviceId", uniqueDeviceId, "flag", flag.ToString()),
                resultHandler, onFailure, loadingPopup);
        }

        public IEnumerator CreateBugReportCoroutine(string uniqueDeviceId, string bugDescription, Action<string> resultHandler, Action onFailure, GameObject loadingPopup)
        {
            return SendRequest(ApiFolder + "create_bug_report.php", Form("uniqueDeviceId", uniqueDeviceId, "bugDescription", bugDescription),
                resultHandler, onFailure, loadingPopup);
        }
    }
}
