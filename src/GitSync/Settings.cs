using System.Text.Json;
namespace GitSync{public sealed class Settings{public string DeviceId{get;set;}="";public List<Project> Projects{get;set;}=new();}public sealed class SyncRecord{public string State{get;set;}="";public DateTimeOffset Time{get;set;}public string Message{get;set;}="";}}
