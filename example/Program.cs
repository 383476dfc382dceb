// The start: builds the scene, loads the institution and its patients through the handler, and
// chooses the patient named on the command line, then presses the report button and waits until
// the report is written.
// dotnet run --project example -- <baseApiUrl> <institutionId> "<patient name>"
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Control;
using Diagnostic;
using UnityEngine;

Scene scene = Scene.Build(args[0]);
bool institutionLoaded = false;
scene.handler.GetInstitutionInformation(args[1], scene.canvas, institution =>
{
    DBManager.completeInstitutionData = institution;
    institutionLoaded = true;
});
if (!EngineHost.RunUntil(() => institutionLoaded, 30) || DBManager.completeInstitutionData == null)
{
    Console.WriteLine("The institution could not be loaded.");
    return 1;
}
Institution loaded = DBManager.completeInstitutionData;
Console.WriteLine($"Institution: {loaded.name}, {loaded.address}, {loaded.country}");

List<Main.Patient> patients = null;
scene.handler.ListPatients(loaded.id, scene.canvas, result => patients = result);
EngineHost.RunUntil(() => patients != null, 30);
foreach (Main.Patient patient in patients ?? new List<Main.Patient>())
    Console.WriteLine($"Patient: {patient.nameSurname} ({patient.medicalDeviceProfileId})");

LocationPointer.currentPatient = patients?.FirstOrDefault(patient => patient.nameSurname == args[2]);
Console.WriteLine(LocationPointer.currentPatient == null ? $"No patient named {args[2]}." : $"Chosen patient: {LocationPointer.currentPatient.nameSurname}");
if (LocationPointer.currentPatient == null)
    return 1;

DateTime pressed = DateTime.UtcNow.AddSeconds(-1);
scene.reportGenerator.GenerateAndSaveReport();
GameObject indicator = Scene.GetField<GameObject>(scene.reportGenerator, "loadingIndicator");
EngineHost.RunUntil(() => !indicator.activeSelf, 300);
string folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
string written = Directory.GetFiles(folder == "" ? Application.persistentDataPath : folder, "*.pdf")
    .FirstOrDefault(path => File.GetLastWriteTimeUtc(path) >= pressed);
Console.WriteLine(written == null ? "No report was written." : $"Report written: {written}");
return written == null ? 1 : 0;
