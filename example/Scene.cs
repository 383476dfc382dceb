// The host's part: builds the scene's objects as Unity's scene file would. Serialized fields are set
// by reflection on inactive objects, which are then activated so that Awake runs, as Unity's loader does.
using System.Collections.Generic;
using System.Reflection;
using Assessments;
using ChartUtil;
using Control;
using Main.Reporting;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Public fields give the caller the built handler, canvas and report components, and objects keeps
/// every created object so Unload can destroy it.
/// </summary>
public class Scene
{
    private readonly List<GameObject> objects = new List<GameObject>();
    public ConnectionTimeoutHandler handler;
    public DatabaseConnection databaseConnection;
    public Transform canvas;
    public ChartCaptureManager chartCaptureManager;
    public ReportGenerator reportGenerator;

    /// <summary>
    /// Each group is made inactive, gets its serialized fields, and only then is activated, so
    /// every Awake sees finished fields; activating a group before its SetField calls would run
    /// Awake with those fields unset.
    /// </summary>
    public static Scene Build(string baseApiUrl)
    {
        var scene = new Scene();
        // The main menu is already active when it becomes MenuController's currentMenu, so a later
        // OpenMenu can hide it and push it.
        GameObject mainMenu = scene.Make("MainMenu");
        mainMenu.SetActive(true);
        scene.canvas = scene.Make("Canvas").transform;
        scene.canvas.gameObject.SetActive(true);

        GameObject control = scene.Make("Control");
        scene.handler = control.AddComponent<ConnectionTimeoutHandler>();
        scene.databaseConnection = control.AddComponent<DatabaseConnection>();
        // This overwrites the value copied from ConnectionTimeoutHandler.BaseApiUrl at
        // construction, before any request is built.
        scene.databaseConnection.baseApiUrl = baseApiUrl;
        SetField(control.AddComponent<MenuController>(), "currentMenu", mainMenu);
        SetField(scene.handler, "logoutRetryPopupPrefab", scene.Make("LogoutRetryPopup", typeof(NoConnectionPopup)));
        SetField(scene.handler, "discardRetryPopupPrefab", scene.Make("DiscardRetryPopup", typeof(NoConnectionPopup)));
        SetField(scene.handler, "discardSkipRetryPopupPrefab", scene.Make("DiscardSkipRetryPopup", typeof(NoConnectionPopup)));
        SetField(scene.handler, "loadingPopupPrefab", scene.Make("LoadingPopup", typeof(Text), typeof(LoadingTextController)));
        // Activation runs Awake on the Control components; DatabaseConnection and MenuController
        // register themselves in LocationPointer at this point.
        control.SetActive(true);

        GameObject captureCanvas = scene.Make("ChartCaptureCanvas", typeof(RectTransform));
        captureCanvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1024, 768);
        GameObject chart = scene.Make("Chart", typeof(Chart), typeof(ChartData), typeof(ChartOptions));
        chart.transform.parent = captureCanvas.transform;
        chart.SetActive(true);
        GameObject captureCamera = scene.Make("ChartCaptureCamera", typeof(Camera));
        // The texture matches the 1024 by 768 capture canvas and has a 24-bit depth buffer.
        captureCamera.GetComponent<Camera>().targetTexture = new RenderTexture(1024, 768, 24);
        captureCamera.SetActive(true);
        GameObject stabilometryGraph = scene.Make("StabilometryGraph", typeof(RectTransform), typeof(StabilometryGraph));
        // 600 by 600 leaves 300 units from centre to the nearest edge; in LimitsOfStabilityGraph
        // one percent is 600 / 2 / 100 = 3 units, so a 100 percent reach plots at 300.
        stabilometryGraph.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 600);
        GameObject limitsOfStabilityGraph = scene.Make("LimitsOfStabilityGraph", typeof(RectTransform), typeof(LimitsOfStabilityGraph));
        limitsOfStabilityGraph.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 600);

        GameObject reporting = scene.Make("Reporting");
        scene.chartCaptureManager = reporting.AddComponent<ChartCaptureManager>();
        scene.chartCaptureManager.chartCaptureCanvasGO = captureCanvas;
        scene.chartCaptureManager.ezChartForCapture = chart.GetComponent<Chart>();
        scene.chartCaptureManager.chartCaptureCamera = captureCamera.GetComponent<Camera>();
        scene.chartCaptureManager.chartRenderTexture = captureCamera.GetComponent<Camera>().targetTexture;
        // The blocker is handed over inactive and is not activated here.
        scene.chartCaptureManager.screenBlockerGO = scene.Make("ScreenBlocker");
        SetField(scene.chartCaptureManager, "_stabilometryAnalysisImagesPrefab", stabilometryGraph);
        SetField(scene.chartCaptureManager, "_limitsOfStabilityGraphPrefab", limitsOfStabilityGraph);
        scene.reportGenerator = reporting.AddComponent<ReportGenerator>();
        // The caller reads this field back and waits for the indicator to become inactive as the
        // sign that the report has finished.
        SetField(scene.reportGenerator, "loadingIndicator", scene.Make("ReportLoadingIndicator", typeof(Text), typeof(LoadingTextController)));
        reporting.SetActive(true);
        return scene;
    }

    /// <summary>An inactive object with the given components, as the loader has it before Awake.</summary>
    private GameObject Make(string name, params System.Type[] components)
    {
        // Deactivation comes before the components are added because Unity defers Awake only on an
        // inactive object; adding them first would run each Awake at once.
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        foreach (System.Type type in components)
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(gameObject, null);
        objects.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// Looks up public and non-public instance fields of the runtime type, so the name must match a
    /// field of that type exactly.
    /// </summary>
    public static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

    public static T GetField<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    /// <summary>Destroys every object of the scene, as Unity does when it unloads one.</summary>
    public void Unload()
    {
        // Object.Destroy takes effect at the end of the frame, so the objects still exist until
        // the engine runs one more update.
        foreach (GameObject gameObject in objects)
            Object.Destroy(gameObject);
    }
}
