/*
 * Tests ConnectionTimeoutHandler against the scene and server that TestScene sets up. With the
 * server up they check the answers each call gives for fixed records such as inst-1, pat-1 and
 * pat-2; with serverUp false they check the popup the handler opens, how failing calls share it,
 * and what Retry, Discard and Skip do. TestScene.Await hands a completion callback to the call and
 * returns the value passed to it. Calls without one are followed by EngineHost.RunUntil, which
 * runs frames until a condition holds or the seconds pass. Handler fields are read by name through
 * Scene.GetField.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Control;
using Main;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ConnectionTimeoutHandlerTests
{
    /// <summary>
    /// Reads the string under payload in a JSON answer; JObject.Parse throws if the answer is not a
    /// JSON object, which fails the test.
    /// </summary>
    private static string Payload(string answer) => (string)JObject.Parse(answer)["payload"];

    [Fact]
    public void ClinicianSignsInAndIsCreated()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        // A wrong password still completes the same string callback, carrying the message where a
        // correct one carries the clinician id.
        Assert.Equal("clin-1", TestScene.Await<string>(done => handler.AuthenticateClinician(new Clinician { username = "kari", password = "balance123" }, test.scene.canvas, done)));
        Assert.Equal("Wrong username or password!", TestScene.Await<string>(done => handler.AuthenticateClinician(new Clinician { username = "kari", password = "x" }, test.scene.canvas, done)));

        var clinician = new Clinician { username = "nils", password = "secret" };
        // The id from CreateClinician must be what a sign-in with the same username and password
        // returns next.
        string id = TestScene.Await<string>(done => handler.CreateClinician(clinician, "inst-1", test.scene.canvas, done, null));
        Assert.Equal(id, TestScene.Await<string>(done => handler.AuthenticateClinician(clinician, test.scene.canvas, done)));
    }

    [Fact]
    public void InstitutionIsLoaded()
    {
        using var test = new TestScene();
        Institution institution = TestScene.Await<Institution>(done => test.scene.handler.GetInstitutionInformation("inst-1", test.scene.canvas, done));
        Assert.Equal("Riverside Rehabilitation Clinic", institution.name);
        // An unknown institution id completes with null rather than an empty Institution.
        Assert.Null(TestScene.Await<Institution>(done => test.scene.handler.GetInstitutionInformation("none", test.scene.canvas, done)));
    }

    [Fact]
    public void PatientsAreListedCreatedUpdatedAndDeleted()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        List<Patient> List() => TestScene.Await<List<Patient>>(done => handler.ListPatients("inst-1", test.scene.canvas, done));
        // Without a profile argument the list holds Ana Lee and Ola Berg in that order; with
        // KNEQ0002 it holds only Per Dahl, who is not among those two.
        Assert.Equal(new[] { "Ana Lee", "Ola Berg" }, List().Select(patient => patient.nameSurname));
        Assert.Equal("Per Dahl", TestScene.Await<List<Patient>>(done => handler.ListPatients("inst-1", test.scene.canvas, done, "KNEQ0002")).Single().nameSurname);

        var patient = new Patient { nameSurname = "Eva Holm", medicalDeviceProfileId = "KNEQ0001" };
        // CreatePatient answers with JSON whose payload is the new patient's id, which
        // UpdatePatient and DeletePatient then use.
        patient.id = Payload(TestScene.Await<string>(done => handler.CreatePatient(patient, "inst-1", test.scene.canvas, done)));
        patient.nameSurname = "Eva Holm-Berg";
        TestScene.Await<string>(done => handler.UpdatePatient(patient, test.scene.canvas, done));
        Assert.Contains("Eva Holm-Berg", List().Select(listed => listed.nameSurname));
        TestScene.Await<string>(done => handler.DeletePatient(patient.id, test.scene.canvas, done));
        // The list is back to the two original patients, so the update added no row and the delete
        // removed the created one.
        Assert.Equal(2, List().Count);
    }

    [Fact]
    public void PatientProgramsAreCreatedListedUpdatedAndDeleted()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        var program = new TherapyProgram { patientId = "pat-1", name = "Mornings" };
        program.id = Payload(TestScene.Await<string>(done => handler.CreatePatientProgram("pat-1", program, test.scene.canvas, done)));
        program.name = "Evenings";
        TestScene.Await<string>(done => handler.UpdatePatientProgram(program, test.scene.canvas, done));
        // The list answer's payload is JSON text, so the check looks for the renamed field as it
        // is written there.
        Assert.Contains("\"name\":\"Evenings\"", Payload(TestScene.Await<string>(done => handler.ListPatientPrograms("pat-1", test.scene.canvas, done))));
        TestScene.Await<string>(done => handler.DeletePatientProgram(program.id, test.scene.canvas, done));
        // With the only program deleted, listing answers with ok false instead of an empty
        // payload.
        Assert.False((bool)JObject.Parse(TestScene.Await<string>(done => handler.ListPatientPrograms("pat-1", test.scene.canvas, done)))["ok"]);
    }

    [Fact]
    public void TherapySessionsAreSavedCountedAndRead()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        // Sessions are saved out of date order and the last one saved is the earliest, so the 55
        // expected below is picked by dateTime (March), not by saving order.
        foreach (var (date, max) in new[] { ("2026-02-01 10:00", 40f), ("2026-03-01 10:00", 55f), ("2026-01-01 10:00", 30f) })
        {
            handler.CreateTherapySession(new ROMSessionResult { patientId = "pat-2", scenario = TherapyScenarios.Squat, deviceMode = DeviceMode.Sitting, dateTime = date, maxAngle = max }, test.scene.canvas);
            // CreateTherapySession takes no callback, so each save is awaited by waiting for the
            // loading popup to go away before the next one starts.
            Assert.True(EngineHost.RunUntil(() => Scene.GetField<GameObject>(handler, "activeLoadingPopup") == null, 15));
        }
        Assert.Equal("3", Payload(TestScene.Await<string>(done => handler.GetNumberOfTherapySessions("pat-2", test.scene.canvas, done))));
        Assert.Equal(55f, TestScene.Await<ROMSessionResult>(done => handler.GetLastTherapySessionForROM("pat-2", TherapyScenarios.Squat, DeviceMode.Sitting, test.scene.canvas, done)).maxAngle);
        // No session was saved in Standing mode, so that query completes with null.
        Assert.Null(TestScene.Await<ROMSessionResult>(done => handler.GetLastTherapySessionForROM("pat-2", TherapyScenarios.Squat, DeviceMode.Standing, test.scene.canvas, done)));
        // Listed sessions come as one tab-separated payload: three saves give three parts.
        Assert.Equal(3, Payload(TestScene.Await<string>(done => handler.ListTherapySessions("pat-2", test.scene.canvas, done))).Split('\t').Length);
    }

    [Fact]
    public void AssessmentSessionsAreSavedCountedAndRead()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        // The creation callback takes no value, so it is wrapped to hand true to Await.
        TestScene.Await<bool>(done => handler.CreateAssessmentSession("pat-2", "inst-1", "clin-1", "Stepping", "2026-04-01 09:00", "{\"tempo\":1.5}", "{\"steps\":[]}",
            test.scene.canvas, () => done(true)));
        Assert.Equal("1", Payload(TestScene.Await<string>(done => handler.GetNumberOfAssessmentSessions("pat-2", test.scene.canvas, done))));
        // With one session the listing payload parses as a single JSON object, whose id feeds the
        // complete-session query.
        JObject row = JObject.Parse(Payload(TestScene.Await<string>(done => handler.ListAssessmentSessions("pat-2", test.scene.canvas, done))));
        Assert.Equal("Stepping", (string)row["assessmentScenario"]);
        JObject complete = JObject.Parse(TestScene.Await<string>(done => handler.GetCompleteAssessmentSession((string)row["id"], test.scene.canvas, done)));
        // The complete session gives back both JSON texts exactly as they were passed to
        // CreateAssessmentSession.
        Assert.Equal("{\"tempo\":1.5}", (string)complete["payload"]);
        Assert.Equal("{\"steps\":[]}", (string)complete["rawPayload"]);
    }

    [Fact]
    public void DeviceCallsReachTheServerAndTheLicenceIsRefused()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        // The licence request reaches the server and is refused, which shows as ok false.
        Assert.False((bool)JObject.Parse(TestScene.Await<string>(done => handler.GetDeviceLicense("dev-1", done)))["ok"]);
        Assert.Contains("2.4.1", Payload(TestScene.Await<string>(done => handler.GetLatestAppVersion(done))));
        string id = Payload(TestScene.Await<string>(done => handler.UpdateDeviceVersion("dev-1", "2.4.1", done)));
        // Both device updates for dev-1 answer with the same id in their payload.
        Assert.Equal(id, Payload(TestScene.Await<string>(done => handler.UpdateDeviceServiceFlag("dev-1", true, test.scene.canvas, done, null))));
    }

    [Fact]
    public void BugReportIsSaved()
    {
        using var test = new TestScene();
        string answer = TestScene.Await<string>(done => test.scene.handler.CreateBugReport("dev-1", "The chart is empty", test.scene.canvas, done));
        Assert.True((bool)JObject.Parse(answer)["ok"]);
    }

    [Fact]
    public void ProgramTemplatesAreListed()
    {
        using var test = new TestScene();
        // Two templates come back as two tab-separated parts.
        Assert.Equal(2, Payload(TestScene.Await<string>(done => test.scene.handler.ListProgramTemplates(done))).Split('\t').Length);
    }

    [Fact]
    public void WithNoServerTheLogoutRetryPopupOpensUnderTheParentAndRetriedCallsGiveNull()
    {
        using var test = new TestScene(serverUp: false);
        test.scene.handler.GetInstitutionInformation("inst-1", test.scene.canvas, institution => { });
        // The failed request opens a popup, read back from the handler's activePopup field, within
        // 15 seconds.
        Assert.True(EngineHost.RunUntil(() => Scene.GetField<NoConnectionPopup>(test.scene.handler, "activePopup") != null, 15));
        NoConnectionPopup popup = Scene.GetField<NoConnectionPopup>(test.scene.handler, "activePopup");
        // The name is the prefab's name plus (Clone), as Instantiate gives it, and the popup sits
        // under the canvas passed to the call.
        Assert.Equal("LogoutRetryPopup(Clone)", popup.gameObject.name);
        Assert.Same(test.scene.canvas, popup.transform.parent);

        // GetLatestAppVersion, which takes no parent, completes with null while the server is
        // down.
        Assert.Null(TestScene.Await<string>(done => test.scene.handler.GetLatestAppVersion(done)));
    }

    [Fact]
    public void TwoFailingRequestsShareOnePopupWhoseRetryRerunsBoth()
    {
        using var test = new TestScene(serverUp: false);
        ConnectionTimeoutHandler handler = test.scene.handler;
        Institution institution = null;
        List<Patient> patients = null;
        handler.GetInstitutionInformation("inst-1", test.scene.canvas, result => institution = result);
        handler.ListPatients("inst-1", test.scene.canvas, result => patients = result);
        NoConnectionPopup first = null;
        Assert.True(EngineHost.RunUntil(() => (first = Scene.GetField<NoConnectionPopup>(handler, "activePopup")) != null, 15));
        // A second of frames gives the second request time to fail; the field must still hold the
        // first popup.
        EngineHost.RunUntil(() => false, 1);
        Assert.Same(first, Scene.GetField<NoConnectionPopup>(handler, "activePopup"));

        test.StartServer();
        // Now that the server is up, one Retry reruns both requests and both callbacks receive
        // data.
        first.Retry();
        Assert.True(EngineHost.RunUntil(() => institution != null && patients != null, 15));
        // The engine's equality counts a destroyed object as null, so this shows the popup is gone
        // after the retry.
        Assert.True(first == null);
        Assert.Equal(2, patients.Count);
    }

    [Fact]
    public void DiscardAndSkipRunTheirActions()
    {
        using var test = new TestScene(serverUp: false);
        ConnectionTimeoutHandler handler = test.scene.handler;
        NoConnectionPopup OpenPopup(Action onDiscard, Action onSkip)
        {
            // Passing discard and skip actions gives a DiscardSkipRetryPopup instead of the logout
            // one.
            handler.ListTherapySessions("pat-1", test.scene.canvas, answer => { }, onDiscard, onSkip);
            NoConnectionPopup popup = null;
            Assert.True(EngineHost.RunUntil(() => (popup = Scene.GetField<NoConnectionPopup>(handler, "activePopup")) != null, 15));
            Assert.Equal("DiscardSkipRetryPopup(Clone)", popup.gameObject.name);
            return popup;
        }
        string pressed = null;
        OpenPopup(() => pressed = "discard", () => pressed = "skip").Discard();
        // Discard runs its action before returning, since no frame runs between the press and this
        // check.
        Assert.Equal("discard", pressed);
        NoConnectionPopup second = OpenPopup(() => pressed = "discard", () => pressed = "skip");
        second.Skip();
        Assert.Equal("skip", pressed);
        // Skip runs its action and also destroys the popup.
        Assert.True(second == null);
    }

    [Fact]
    public void FailedCreateClinicianAsksWhetherTheClinicianExistsBeforeCreatingAgain()
    {
        using var test = new TestScene(serverUp: false);
        ConnectionTimeoutHandler handler = test.scene.handler;
        string id = null;
        handler.CreateClinician(new Clinician { username = "kari", password = "balance123" }, "inst-1", test.scene.canvas, result => id = result, null);
        NoConnectionPopup popup = null;
        Assert.True(EngineHost.RunUntil(() => (popup = Scene.GetField<NoConnectionPopup>(handler, "activePopup")) != null, 15));
        Assert.Equal("LogoutRetryPopup(Clone)", popup.gameObject.name);

        test.StartServer();
        popup.Retry();
        Assert.True(EngineHost.RunUntil(() => id != null, 15));
        // The retry ends with clin-1, the id kari signs in with in the first test, not a freshly
        // created id.
        Assert.Equal("clin-1", id);
    }

    [Fact]
    public void LoadingIndicatorEndsWithTheRequestAndTheExternalContextSuppressesIt()
    {
        using var test = new TestScene();
        ConnectionTimeoutHandler handler = test.scene.handler;
        bool listed = false;
        handler.ListPatients("inst-1", test.scene.canvas, result => listed = true);
        GameObject indicator = Scene.GetField<GameObject>(handler, "activeLoadingPopup");
        // The indicator is created during the call itself, before any frame runs, with the text
        // Loading.
        Assert.Equal("Loading.", indicator.GetComponent<Text>().text);
        Assert.True(EngineHost.RunUntil(() => listed, 15));
        // It is destroyed once the request ends, so it compares equal to null.
        Assert.True(indicator == null);

        handler.BeginExternalLoadingContext();
        handler.ListPatients("inst-1", test.scene.canvas, result => { });
        // Inside the external context ListPatients opens no indicator, while AuthenticateClinician
        // below still opens one.
        Assert.True(Scene.GetField<GameObject>(handler, "activeLoadingPopup") == null);
        handler.AuthenticateClinician(new Clinician { username = "kari", password = "balance123" }, test.scene.canvas, result => { });
        Assert.True(Scene.GetField<GameObject>(handler, "activeLoadingPopup") != null);
        handler.EndExternalLoadingContext();
    }
}
