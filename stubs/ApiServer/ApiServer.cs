// Stand-in for the web API server: answers the app's form POSTs to <prefix><folder>/<endpoint>.php
// from in-memory tables of JSON rows, seeded from a JSON file. Every answer is computed from them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ApiServer
{
    private readonly Dictionary<string, List<JObject>> tables;
    private readonly HttpListener listener = new HttpListener();

    private ApiServer(Dictionary<string, List<JObject>> tables) => this.tables = tables;

    public static ApiServer Start(string prefix, string seedPath)
    {
        var server = new ApiServer(JsonConvert.DeserializeObject<Dictionary<string, List<JObject>>>(File.ReadAllText(seedPath)));
        server.listener.Prefixes.Add(prefix);
        server.listener.Start();
        new Thread(server.Serve) { IsBackground = true }.Start();
        return server;
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string answer;
            lock (tables) answer = Answer(Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath), HttpUtility.ParseQueryString(body));
            context.Response.StatusCode = answer == null ? 404 : 200;
            byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "Unknown endpoint");
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private string Answer(string endpoint, NameValueCollection form)
    {
        switch (endpoint)
        {
            case "authenticate_clinician":
                return (string)Where("clinicians", form, "username", "password").FirstOrDefault()?["id"] ?? "Wrong username or password!";
            case "does_clinician_exist":
                return (string)Where("clinicians", form, "username", "institutionId").FirstOrDefault()?["id"] ?? "No clinicians found!";
            case "create_clinician":
                return Insert("clinicians", Row(form, "username", "password", "institutionId"));
            case "get_institution_information":
                return One(Table("institutions").FirstOrDefault(row => (string)row["id"] == form["institutionId"]));
            case "create_patient":
                return Ok(Insert("patients", Data(form, "institutionId")));
            case "update_patient":
                return Update("patients", form, "institutionId");
            case "delete_patient":
                return Delete("patients", form["patientId"]);
            case "list_patients":
                return List(Where("patients", form, "institutionId", "medicalDeviceProfileId"));
            case "list_patient_programs":
                return List(Where("patientPrograms", form, "patientId"));
            case "create_patient_program":
                return Ok(Insert("patientPrograms", Data(form, "patientId")));
            case "update_patient_program":
                return Update("patientPrograms", form, "patientId");
            case "delete_patient_program":
                return Delete("patientPrograms", form["programId"]);
            case "create_therapy_session":
                return Ok(Insert("therapySessions", JObject.Parse(form["data"])));
            case "get_number_of_therapy_sessions":
                return Ok(Where("therapySessions", form, "patientId").Count().ToString());
            case "get_number_of_assessment_sessions":
                return Ok(Where("assessmentSessions", form, "patientId").Count().ToString());
            case "get_last_therapy_session_for_rom":
                return One(Where("therapySessions", form, "patientId", "scenario", "deviceMode").OrderBy(row => (string)row["dateTime"]).LastOrDefault());
            case "list_therapy_sessions":
                return List(Where("therapySessions", form, "patientId"));
            case "list_assessment_sessions":
                return List(Where("assessmentSessions", form, "patientId").Select(row =>
                    new JObject(row.Properties().Where(property => property.Name != "rawJsonData"))));
            case "get_complete_assessment_session":
                JObject session = Table("assessmentSessions").FirstOrDefault(row => (string)row["id"] == form["dataId"]);
                return session == null ? Fail("No assessment session found!")
                    : new JObject { ["ok"] = true, ["payload"] = session["resultJsonData"], ["rawPayload"] = session["rawJsonData"] }.ToString(Formatting.None);
            case "create_assessment_session":
                return Ok(Insert("assessmentSessions", new JObject
                {
                    ["patientId"] = form["patientID"], ["institutionId"] = form["institutionID"], ["clinicianId"] = form["clinicianID"],
                    ["assessmentScenario"] = form["assessmentScenario"], ["dateTime"] = form["dateTime"],
                    ["resultJsonData"] = form["resultJsonData"], ["rawJsonData"] = form["rawJsonData"]
                }));
            case "get_device_license":
                return Fail("No licence for this device.");
            case "get_latest_app_version":
                return One(Table("appVersion").LastOrDefault());
            case "update_device_version":
            case "update_device_service_flag":
                JObject device = Device(form);
                if (endpoint == "update_device_version")
                    device["version"] = form["version"];
                else
                    device["serviceFlag"] = form["flag"];
                return Ok((string)device["id"]);
            case "create_bug_report":
                return Ok(Insert("bugReports", Row(form, "uniqueDeviceId", "bugDescription")));
            case "list_program_templates":
                return List(Table("programTemplates"));
            default:
                return null;
        }
    }

    private List<JObject> Table(string name)
    {
        if (!tables.TryGetValue(name, out List<JObject> rows))
            tables[name] = rows = new List<JObject>();
        return rows;
    }

    private IEnumerable<JObject> Where(string table, NameValueCollection form, params string[] fields) =>
        Table(table).Where(row => fields.All(field => (string)row[field] == form[field]));

    private static JObject Row(NameValueCollection form, params string[] fields) =>
        new JObject(fields.Select(field => new JProperty(field, form[field])));

    private static JObject Data(NameValueCollection form, string keyField)
    {
        JObject row = JObject.Parse(form["data"]);
        row[keyField] = form[keyField];
        return row;
    }

    private string Insert(string table, JObject row)
    {
        row["id"] = Guid.NewGuid().ToString("N");
        Table(table).Add(row);
        return (string)row["id"];
    }

    /// <summary>Copies the posted object onto its row, keeping the row's id and key field.</summary>
    private string Update(string table, NameValueCollection form, string keyField)
    {
        JObject data = JObject.Parse(form["data"]);
        JObject row = Table(table).FirstOrDefault(candidate => (string)candidate["id"] == (string)data["id"]);
        if (row == null)
            return Fail("No row found!");
        foreach (JProperty property in data.Properties().Where(property => property.Name != "id" && property.Name != keyField))
            row[property.Name] = property.Value;
        return Ok((string)row["id"]);
    }

    private string Delete(string table, string id) =>
        Table(table).RemoveAll(row => (string)row["id"] == id) > 0 ? Ok(id) : Fail("No row found!");

    private JObject Device(NameValueCollection form)
    {
        JObject device = Where("devices", form, "uniqueDeviceId").FirstOrDefault();
        if (device == null)
            Insert("devices", device = Row(form, "uniqueDeviceId"));
        return device;
    }

    private static string One(JObject row) => row == null ? Fail("No row found!") : Ok(row.ToString(Formatting.None));

    private static string List(IEnumerable<JObject> rows) =>
        rows.Any() ? Ok(string.Join("\t", rows.Select(row => row.ToString(Formatting.None)))) : Fail("No rows found!");

    private static string Ok(string payload) => new JObject { ["ok"] = true, ["payload"] = payload }.ToString(Formatting.None);

    private static string Fail(string message) => new JObject { ["ok"] = false, ["payload"] = message }.ToString(Formatting.None);
}
