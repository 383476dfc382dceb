/*
 * Wraps server calls made through LocationPointer.databaseConnection in coroutines started on this
 * component, and on connection failure shows a popup whose retry re-runs the same public method
 * with the same arguments. Most calls first instantiate a shared loading popup under the caller's
 * parent and hand it to the coroutine. They skip this when one is already live or an external
 * loading context is active. Failure popups go through a single NoConnectionPopup at a time: the
 * first failure instantiates it from one of three prefabs, and later failures while it is open
 * only add their retry actions to it. Awake must have run before callers reach this instance
 * through LocationPointer.connectionTimeoutHandler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace Control
{
    /// <summary>
    /// Coroutines are started on this MonoBehaviour, so pending requests stop if its GameObject is
    /// deactivated or destroyed, and their result and failure callbacks then never run.
    /// </summary>
    public class ConnectionTimeoutHandler : MonoBehaviour
    {
        /// <summary>
        /// Prefab for the retry-only failure popup. Like the two below, it must carry a
        /// NoConnectionPopup component, otherwise GetComponent returns null and the following
        /// Initialize call throws.
        /// </summary>
        [SerializeField] private GameObject logoutRetryPopupPrefab;
        /// <summary>
        /// Prefab for the popup offering retry plus a discard action; used where the caller can
        /// abandon the operation.
        /// </summary>
        [SerializeField] private GameObject discardRetryPopupPrefab;
        /// <summary>
        /// Prefab for the popup offering retry, discard and skip; only the overloads that take both
        /// onDiscard and onSkip reach it.
        /// </summary>
        [SerializeField] private GameObject discardSkipRetryPopupPrefab;
        /// <summary>
        /// Prefab for the loading indicator; it must carry a LoadingTextController, since
        /// BeginSequence is called on it right after instantiation.
        /// </summary>
        [SerializeField] private GameObject loadingPopupPrefab;

        /// <summary>
        /// The one failure popup currently open, shared by every request. Unity's overloaded
        /// equality makes a destroyed popup compare equal to null, so the next failure after it
        /// closes builds a fresh one.
        /// </summary>
        private NoConnectionPopup activePopup;
        /// <summary>
        /// Loading popup shared by concurrent requests. Nothing in this class clears it except
        /// EndExternalLoadingContext, so a fresh one is made only once the old object has been
        /// destroyed and compares equal to null.
        /// </summary>
        private GameObject activeLoadingPopup;
        /// <summary>
        /// When true, the guarded calls create no new loading popup. They still pass whatever
        /// activeLoadingPopup holds to the coroutine, which may be an older popup or null.
        /// </summary>
        private bool _suppressLoadingIndicator;

        public const string BaseApiUrl = "https://api.therapy-service.example/api/";
        private StringTable _stringTable;

        void Awake()
        {
            // Registers this instance in the static LocationPointer so other scripts can reach it.
            // Awake runs on load, before any Start, so callers in Start already see it.
            LocationPointer.connectionTimeoutHandler = this;
        }

        /// <summary>
        /// Suppresses the loading indicator for API calls that originate outside this handler's scope.
        /// The retry popup is still shown on connection failure.
        /// </summary>
        public void BeginExternalLoadingContext()
        {
            _suppressLoadingIndicator = true;
        }

        public void EndExternalLoadingContext()
        {
            // Clearing the flag alone would leave the previous reference in place; dropping it too
            // makes the next guarded call instantiate its own loading popup.
            _suppressLoadingIndicator = false;
            // Only forgets the reference. The object it pointed to is not destroyed here, so
            // whoever began the external context is left with it.
            activeLoadingPopup = null;
        }

        private void ShowLogoutRetryPopup(Transform parent, Action onRetry)
        {
            // First failure creates the popup; any failure while it is still open appends its
            // retry instead of stacking a second popup.
            if (activePopup == null)
            {
                activePopup = UnityEngine.Object.Instantiate(logoutRetryPopupPrefab, parent).GetComponent<NoConnectionPopup>();
                // Only the retry action is given; this prefab is initialized without discard or
                // skip actions.
                activePopup.Initialize(onRetry);
            }
            else
            {
                // The popup already open keeps its own prefab and buttons, so a retry-only failure
                // can be added to a popup that also offers discard or skip.
                activePopup.AddRetryAction(onRetry);
            }
        }

        private void ShowDiscardRetryPopup(Transform parent, Action onRetry, Action onDiscard = null)
        {
            if (activePopup == null)
            {
                activePopup = UnityEngine.Object.Instantiate(discardRetryPopupPrefab, parent).GetComponent<NoConnectionPopup>();
                // The skip slot is passed null explicitly, so this prefab's popup is initialized
                // with no skip action.
                activePopup.Initialize(onRetry, onDiscard, null);
            }
            else
            {
                // onDiscard is dropped on this path; only the discard action of the failure that
                // opened the popup stays wired to it.
                activePopup.AddRetryAction(onRetry);
            }
        }

        private void ShowDiscardSkipRetryPopup(Transform parent, Action onRetry, Action onDiscard, Action onSkip)
        {
            if (activePopup == null)
            {
                activePopup = UnityEngine.Object.Instantiate(discardSkipRetryPopupPrefab, parent).GetComponent<NoConnectionPopup>();
                activePopup.Initialize(onRetry, onDiscard, onSkip);
            }
            else
            {
                // As with the other helpers, onDiscard and onSkip of later failures are ignored;
                // only their retries are queued.
                activePopup.AddRetryAction(onRetry);
            }
        }

        public void AuthenticateClinician(Clinician clinician, Transform parent, Action<string> resultHandler)
        {
            // The retry closure captures the original arguments, so a retry repeats the whole
            // call, including the loading-popup check, and starts a new coroutine.
            Action retryAction = () => AuthenticateClinician(clinician, parent, resultHandler);

            // Unlike the other guarded calls, this check ignores _suppressLoadingIndicator, so
            // authentication shows a loading popup whenever none is live, even inside an external
            // loading context.
            if (activeLoadingPopup == null)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                // BeginSequence gets false here. Across this class, read calls pass false and
                // create, update and delete calls pass true.
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.AuthenticateClinicianCoroutine(clinician, resultHandler, () =>
            {
                // Failure closure. It runs at most once per attempt, and each retry builds a new
                // closure through the recursive call.
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        public void GetInstitutionInformation(string institutionId, Transform parent, Action<Institution> resultHandlerCallback)
        {
            Action retryAction = () => GetInstitutionInformation(institutionId, parent, resultHandlerCallback);

            // Typical guard: build a loading popup only when none is live and no external context
            // has taken over the indicator.
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.GetInstitutionInformationCoroutine(institutionId, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Private helper with no loading popup; the coroutine is called without one. Only
        /// CreateClinician's nested retry uses it.
        /// </summary>
        private void DoesClinicianExist(Clinician clinician, string institutionId, Transform parent, Action<string> resultHandler)
        {
            Action retryAction = () => DoesClinicianExist(clinician, institutionId, parent, resultHandler);

            StartCoroutine(LocationPointer.databaseConnection.DoesClinicianExistCoroutine(clinician, institutionId, resultHandler, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }));
        }

        /// <summary>
        /// No loading popup is created here, and null is passed in its place to the coroutine.
        /// </summary>
        public void CreateClinician(Clinician clinician, string institutionId, Transform parent, Action<string> resultHandlerCallback, Action onDiscard)
        {
            Action retryAction = () => CreateClinician(clinician, institutionId, parent, resultHandlerCallback, onDiscard);

            // On failure the request may still have reached the server, so instead of retrying at
            // once this first asks whether the clinician now exists.
            StartCoroutine(LocationPointer.databaseConnection.CreateClinicianCoroutine(clinician, institutionId, resultHandlerCallback, () =>
            {
                // Existence check run inside the failure callback, started as a second coroutine
                // on this component.
                StartCoroutine(LocationPointer.databaseConnection.DoesClinicianExistCoroutine(clinician, institutionId, (message) =>
                {
                    // Only a message starting with "No clinicians found!" means the create did not
                    // land. Then the user may retry the create or discard with the caller's
                    // onDiscard.
                    if (message != null && message.StartsWith("No clinicians found!"))
                    {
                        ShowDiscardRetryPopup(parent, retryAction, onDiscard);
                    }
                    else
                    {
                        // Any other message, null included, goes to the caller as the create's
                        // result, as if the create had succeeded.
                        resultHandlerCallback?.Invoke(message);
                    }
                }, () =>
                {
                    // The existence check itself failed too, so a retry-only popup is shown; its
                    // retry repeats the check, not the create.
                    ShowLogoutRetryPopup(parent, () =>
                    {
                        DoesClinicianExist(clinician, institutionId, parent, (message) =>
                        {
                            // Unlike the first check, a null message here counts as "not found"
                            // and re-runs the whole create; any other message goes to the caller.
                            if (message == null || message.StartsWith("No clinicians found!"))
                            {
                                retryAction();
                            }
                            else
                            {
                                resultHandlerCallback?.Invoke(message);
                            }
                        });
                    });
                }));
            }, null));
        }

        /// <summary>
        /// Write call: the loading sequence starts with true, and on failure the retry-only popup
        /// re-sends the same patient object.
        /// </summary>
        public void CreatePatient(Main.Patient newPatient, string institutionId, Transform parent, Action<string> handleResultCallback)
        {
            Action retryAction = () => CreatePatient(newPatient, institutionId, parent, handleResultCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                // BeginSequence(true), as for the other create, update and delete calls.
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.CreatePatientCoroutine(newPatient, institutionId, handleResultCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Retry re-sends the same patient instance, so changes made to it before the retry is
        /// pressed are included.
        /// </summary>
        public void UpdatePatient(Main.Patient patient, Transform parent, Action<string> handleResultCallback)
        {
            Action retryAction = () => UpdatePatient(patient, parent, handleResultCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.UpdatePatientCoroutine(patient, handleResultCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Deletion by id only; the retry closure carries the same patientId.
        /// </summary>
        public void DeletePatient(string patientId, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => DeletePatient(patientId, parent, resultHandlerCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.DeletePatientCoroutine(patientId, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// The filter argument is forwarded unchanged to ListPatientsCoroutine; callers that omit
        /// it get the default value shown.
        /// </summary>
        public void ListPatients(string institutionId, Transform parent, Action<List<Main.Patient>> resultHandlerCallback, string medicalDeviceProfileIdFilter = "KNEQ0001")
        {
            Action retryAction = () => ListPatients(institutionId, parent, resultHandlerCallback, medicalDeviceProfileIdFilter);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.ListPatientsCoroutine(institutionId, medicalDeviceProfileIdFilter, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Read call, so BeginSequence(false); the result reaches the callback as a raw string for
        /// the caller to parse.
        /// </summary>
        public void ListPatientPrograms(string patientId, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => ListPatientPrograms(patientId, parent, resultHandlerCallback);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.ListPatientProgramsCoroutine(patientId, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Update of a single program; the retry closure re-sends the same program instance.
        /// </summary>
        public void UpdatePatientProgram(Main.TherapyProgram program, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => UpdatePatientProgram(program, parent, resultHandlerCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.UpdatePatientProgramCoroutine(program, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Program deletion by id; failure shows the retry-only popup.
        /// </summary>
        public void DeletePatientProgram(string programId, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => DeletePatientProgram(programId, parent, resultHandlerCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.DeletePatientProgramCoroutine(programId, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// The program is created for the given patientId; the retry closure captures both
        /// arguments.
        /// </summary>
        public void CreatePatientProgram(string patientId, Main.TherapyProgram program, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => CreatePatientProgram(patientId, program, parent, resultHandlerCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.CreatePatientProgramCoroutine(patientId, program, resultHandlerCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// No result callback is taken; completion is observable only through the coroutine and the
        /// loading popup passed to it.
        /// </summary>
        public void CreateTherapySession(SessionResult result, Transform parent)
        {
            Action retryAction = () => CreateTherapySession(result, parent);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }

            StartCoroutine(LocationPointer.databaseConnection.CreateTherapySessionCoroutine(result, () =>
            {
                // Discarding here leaves the result unsaved and calls
                // menuController.ButtonPrevousMenu(true) instead of running a caller-supplied
                // action.
                ShowDiscardRetryPopup(parent, retryAction, () => { LocationPointer.menuController.ButtonPrevousMenu(true); });
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Count query; the raw response string goes to parserCallback, which does the parsing.
        /// </summary>
        public void GetNumberOfTherapySessions(string patientId, Transform parent, Action<string> parserCallback)
        {
            Action retryAction = () => GetNumberOfTherapySessions(patientId, parent, parserCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.GetNumberOfTherapySessionsCoroutine(patientId, parserCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Scenario and device mode are forwarded with the patient id; on failure the user may
        /// retry or discard, and discarding calls ButtonPrevousMenu(true).
        /// </summary>
        public void GetLastTherapySessionForROM(string patientId, TherapyScenarios scenario, DeviceMode equioMode, Transform parent, Action<ROMSessionResult> setupCallback)
        {
            Action retryAction = () => GetLastTherapySessionForROM(patientId, scenario, equioMode, parent, setupCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.GetLastTherapySessionForROMCoroutine(patientId, scenario, equioMode, setupCallback, () =>
            {
                ShowDiscardRetryPopup(parent, retryAction, () => { LocationPointer.menuController.ButtonPrevousMenu(true); });
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Overload without discard or skip, so a failure can only be retried.
        /// </summary>
        public void ListTherapySessions(string patientId, Transform parent, Action<string> parserCallback)
        {
            Action retryAction = () => ListTherapySessions(patientId, parent, parserCallback);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.ListTherapySessionsCoroutine(patientId, parserCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Overload for callers that can continue without the data: failure offers retry, discard
        /// or skip.
        /// </summary>
        public void ListTherapySessions(string patientId, Transform parent, Action<string> parserCallback, Action onDiscard, Action onSkip)
        {
            Action retryAction = () => ListTherapySessions(patientId, parent, parserCallback, onDiscard, onSkip);

            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }

            StartCoroutine(LocationPointer.databaseConnection.ListTherapySessionsCoroutine(patientId, parserCallback, () =>
            {
                // onDiscard and onSkip take effect only if this failure opens the popup; see
                // ShowDiscardSkipRetryPopup.
                ShowDiscardSkipRetryPopup(parent, retryAction, onDiscard, onSkip);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Same pattern as GetNumberOfTherapySessions, using the assessment-session coroutine.
        /// </summary>
        public void GetNumberOfAssessmentSessions(string patientId, Transform parent, Action<string> parserCallback)
        {
            Action retryAction = () => GetNumberOfAssessmentSessions(patientId, parent, parserCallback);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }
            StartCoroutine(LocationPointer.databaseConnection.GetNumberOfAssessmentSessionsCoroutine(patientId, parserCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Retry-only overload; the overload below adds discard and skip.
        /// </summary>
        public void ListAssessmentSessions(string patientId, Transform parent, Action<string> parserCallback)
        {
            Action retryAction = () => ListAssessmentSessions(patientId, parent, parserCallback);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }
            StartCoroutine(LocationPointer.databaseConnection.ListAssessmentSessionsCoroutine(patientId, parserCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// onDiscard and onSkip reach the popup only if this failure is the one that opens it.
        /// </summary>
        public void ListAssessmentSessions(string patientId, Transform parent, Action<string> parserCallback, Action onDiscard, Action onSkip)
        {
            Action retryAction = () => ListAssessmentSessions(patientId, parent, parserCallback, onDiscard, onSkip);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }
            StartCoroutine(LocationPointer.databaseConnection.ListAssessmentSessionsCoroutine(patientId, parserCallback, () =>
            {
                ShowDiscardSkipRetryPopup(parent, retryAction, onDiscard, onSkip);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Fetches one assessment session by dataId; retry-only on failure.
        /// </summary>
        public void GetCompleteAssessmentSession(string dataId, Transform parent, Action<string> parserCallback)
        {
            Action retryAction = () => GetCompleteAssessmentSession(dataId, parent, parserCallback);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }
            StartCoroutine(LocationPointer.databaseConnection.GetCompleteAssessmentSessionCoroutine(dataId, parserCallback, () =>
            {
                ShowLogoutRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Same request as the overload above, but a failure also offers discard and skip.
        /// </summary>
        public void GetCompleteAssessmentSession(string dataId, Transform parent, Action<string> parserCallback, Action onDiscard, Action onSkip)
        {
            Action retryAction = () => GetCompleteAssessmentSession(dataId, parent, parserCallback, onDiscard, onSkip);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(false);
            }
            StartCoroutine(LocationPointer.databaseConnection.GetCompleteAssessmentSessionCoroutine(dataId, parserCallback, () =>
            {
                ShowDiscardSkipRetryPopup(parent, retryAction, onDiscard, onSkip);
            }, activeLoadingPopup));
        }

        public void CreateAssessmentSession(string patientID, string institutionID, string clinicianID, string assessmentScenario,
            string dateTime, string resultJsonData, string rawJsonData, Transform parent, Action resultHandler)
        {
            // All seven data strings are captured, so a retry re-sends the identical payload.
            Action retryAction = () => CreateAssessmentSession(patientID, institutionID, clinicianID, assessmentScenario, dateTime, resultJsonData, rawJsonData, parent, resultHandler);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }
            StartCoroutine(LocationPointer.databaseConnection.CreateAssessmentSessionCoroutine(patientID, institutionID, clinicianID, assessmentScenario,
                dateTime, resultJsonData, rawJsonData, resultHandler, () =>
            {
                // resultHandler is also passed as the discard action, so discarding lets the
                // caller continue exactly as after a successful save.
                ShowDiscardRetryPopup(parent, retryAction, resultHandler);
            }, activeLoadingPopup));
        }

        /// <summary>
        /// Goes straight to the coroutine: no loading popup, no parent and no failure popup, so any
        /// failure handling lies with databaseConnection and the callback.
        /// </summary>
        public void GetDeviceLicense(string uniqueDeviceId, Action<string> resultHandlerCallback)
        {
            StartCoroutine(LocationPointer.databaseConnection.GetDeviceLicenseCoroutine(uniqueDeviceId, resultHandlerCallback));
        }

        /// <summary>
        /// Like GetDeviceLicense, it passes only the callback and shows neither loading nor failure
        /// popups.
        /// </summary>
        public void GetLatestAppVersion(Action<string> resultHandlerCallback)
        {
            StartCoroutine(LocationPointer.databaseConnection.GetLatestAppVersionCoroutine(resultHandlerCallback));
        }

        /// <summary>
        /// Passes only the device id, version and callback, with no popups; no failure callback is
        /// given to the coroutine.
        /// </summary>
        public void UpdateDeviceVersion(string uniqueDeviceId, string version, Action<string> resultHandlerCallback)
        {
            StartCoroutine(LocationPointer.databaseConnection.UpdateDeviceVersionCoroutine(uniqueDeviceId, version, resultHandlerCallback));

        }

        /// <summary>
        /// Write call whose failure popup offers retry or the caller's onDiscard.
        /// </summary>
        public void UpdateDeviceServiceFlag(string uniqueDeviceId, bool flag, Transform parent, Action<string> resultHandlerCallback, Action onDiscard)
        {
            Action retryAction = () => UpdateDeviceServiceFlag(uniqueDeviceId, flag, parent, resultHandlerCallback, onDiscard);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }
            StartCoroutine(LocationPointer.databaseConnection.UpdateDeviceServiceFlagCoroutine(uniqueDeviceId, flag, resultHandlerCallback, () =>
            {
                ShowDiscardRetryPopup(parent, retryAction, onDiscard);
            }, activeLoadingPopup));
        }

        public void CreateBugReport(string uniqueDeviceId, string bugDescription, Transform parent, Action<string> resultHandlerCallback)
        {
            Action retryAction = () => CreateBugReport(uniqueDeviceId, bugDescription, parent, resultHandlerCallback);
            if (activeLoadingPopup == null && !_suppressLoadingIndicator)
            {
                activeLoadingPopup = UnityEngine.Object.Instantiate(loadingPopupPrefab, parent);
                activeLoadingPopup.GetComponent<LoadingTextController>().BeginSequence(true);
            }
            StartCoroutine(LocationPointer.databaseConnection.CreateBugReportCoroutine(uniqueDeviceId, bugDescription, resultHandlerCallback, () =>
            {
                // No discard action is given, so the popup opens with retry and a null discard
                // action.
                ShowDiscardRetryPopup(parent, retryAction);
            }, activeLoadingPopup));
        }

        public void ListProgramTemplates(Action<string> resultHandlerCallback)
        {
            // An empty form is posted; the request carries only the endpoint path.
            WWWForm newForm = new WWWForm();
            Debug.Log("TODO - check for timeout");
            // Uses TrySendApiRequest3Times directly with a relative endpoint path instead of a
            // dedicated coroutine, and passes no failure callback or loading popup.
            StartCoroutine(LocationPointer.databaseConnection.TrySendApiRequest3Times("equio/list_program_templates.php", newForm, resultHandlerCallback, "ListProgramTemplates"));
        }
    }
}
