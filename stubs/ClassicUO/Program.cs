// Stand-in for the ClassicUO game client (not the real one): it reads the settings file that the
// launcher names after -settings and writes down where it would log in. It connects to nothing.
using System.Collections;
using System.Web.Script.Serialization;

var settingsPath = args[Array.IndexOf(args, "-settings") + 1];
var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
var gameDirectory = (string)settings["ultimaonlinedirectory"];
var plugins = string.Join(", ", ((IEnumerable)settings["plugins"]).Cast<object>());
var line = $"{DateTime.Now:s} login {settings["ip"]}:{settings["port"]}, game data {gameDirectory} ({(Directory.Exists(gameDirectory) ? "found" : "missing")}), plugins {plugins}";
Console.WriteLine(line);
File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassicUO.log"), line + Environment.NewLine);
