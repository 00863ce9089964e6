// Stand-in for the publisher console: the publisher's own tool tools/publisher-console.ps1 in their
// launcher workspace, which the launcher runs under Windows PowerShell for each Publisher job.
// PowerShell is not on this machine. Off Windows the launcher starts the workspace's
// tools/publisher-console.ps1 itself, so there that file is a script whose first line runs this
// program with the arguments it is given:
//
//   #!/bin/sh
//   exec mono /path/to/PublisherConsole.exe "$@"
//
// The arguments are the ones the launcher gives PowerShell; only two of them are read here:
//   -NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File SCRIPT -RequestPath REQUEST.json -ResultPath RESULT.json
// It reads the request, lists the files of the release folders the request names with their
// SHA-256 and size, prints PUBLISHER_STAGE:, PUBLISHER_PROGRESS: and PUBLISHER_COMPARISON: lines
// and writes the result, in the shapes the launcher reads. It reaches no server, so every file is
// compared with no published release ("added"). It signs nothing and uploads nothing: a publish
// stages the confirmed list in the job folder and ends unfinished, leaving the publication
// pending, and a status check says that no server holds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PublisherStandIn
{
    internal static class Program
    {
        // The launcher's display names of the sections.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "exe", "WoW.exe" }, { "patch", "patch-3.MPQ" }, { "controlpanel", "Norrimex Control Panel" },
            { "graphics", "Visual options" }, { "launcher", "Launcher" }, { "addons", "Add-on catalogue" },
            { "renderer", "DXVK renderer" }
        };
        private static readonly string[] ClientSections = { "exe", "patch", "controlpanel", "graphics" };
        private const string NoServer = "Compared with no published release: this stand-in reaches no server.";

        private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        // Progress of schema 2 carries the launcher's job id and this run's own source id.
        private static readonly string JobId = Environment.GetEnvironmentVariable("NORRIMEX_PUBLISHER_JOB");
        private static readonly string Source = Guid.NewGuid().ToString("N");
        private static long sequence;
        private static string resultPath;

        private static int Main(string[] args)
        {
            string requestPath = Argument(args, "-RequestPath");
            resultPath = Argument(args, "-ResultPath");
            if (requestPath == null || resultPath == null)
            {
                Console.Error.WriteLine("usage: publisher-console.ps1 -RequestPath REQUEST.json -ResultPath RESULT.json");
                return 2;
            }
            JObject result;
            try
            {
                JObject request = JObject.Parse(File.ReadAllText(requestPath));
                result = Run(request, Path.GetDirectoryName(Path.GetFullPath(resultPath)));
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                Console.Error.WriteLine(error);
                result = Fail(error.Message);
            }
            Write(result);
            return (bool)result["ok"] ? 0 : 1;
        }

        private static string Argument(string[] args, string name)
        {
            int at = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        private static JObject Run(JObject request, string job)
        {
            string operation = (string)request["operation"], section = (string)request["section"];
            if (request["retireGraphicsOption"] != null || request["relistGraphicsOption"] != null)
                return Fail("This stand-in prepares no retirement or re-list of a visual option.");
            switch (operation)
            {
                case "inspect":
                    return Inspect(request);
                case "review-client":
                case "review-launcher":
                    return Prepare(request, section);
                case "publish-client":
                case "publish-launcher":
                    return Publish(request, section, job);
                case "status":
                    return Status(request);
                default:
                    return Fail("Unknown publisher operation.");
            }
        }

        private static JObject Inspect(JObject request)
        {
            var result = new JObject { ["ok"] = true };
            var components = new JObject();
            foreach (string section in ClientSections)
            {
                JObject component = Compare(request, section);
                if (component != null) components[section] = component;
            }
            result["components"] = components;
            // Every review slot shows what its folders hold now; a folder named but missing is
            // reported as unavailable instead.
            foreach (string section in new[] { "client", "launcher", "addons" })
            {
                JObject review = Review(request, section, components);
                if (review != null) result[section] = review;
            }
            return result;
        }

        /// <summary>
        /// A review: the section's current files and the hash that the publish must find again.
        /// </summary>
        private static JObject Prepare(JObject request, string section)
        {
            if (!Names.ContainsKey(section ?? "") && section != "client") return Fail("Unknown publishing section.");
            string key = Slot(section);
            // A client-family review compares every client folder, so the launcher's component
            // list stays whole; the launcher's own sections have no components.
            var components = new JObject();
            if (key == "client")
                foreach (string part in ClientSections)
                {
                    JObject component = Compare(request, part);
                    if (component != null) components[part] = component;
                }
            JObject review = Review(request, section, components);
            if (review == null) return Fail("No folder is chosen for " + Label(section) + ".");
            JToken missing = section == "client"
                ? components.Properties().Select(part => part.Value).FirstOrDefault(part => !(bool)part["available"])?["unavailable"]
                : review["unavailable"];
            if (missing != null) return Fail((string)missing);
            var result = new JObject { ["ok"] = true, [key] = review };
            if (key == "client") result["components"] = components;
            // The launcher shows the comparison before the result is final.
            Write(new JObject(result) { ["ok"] = false });
            Output.WriteLine("PUBLISHER_COMPARISON:" + key);
            return result;
        }

        /// <summary>
        /// The confirmed list is staged when the folders still hold exactly it. Nothing is signed
        /// or uploaded, so the run ends unfinished with the publication pending.
        /// </summary>
        private static JObject Publish(JObject request, string section, string job)
        {
            JObject confirmed = request["review"] as JObject;
            if (confirmed == null) return Fail("No confirmed list came with the publish request.");
            JObject current = Prepare(request, section);
            if (!(bool)current["ok"]) return current;
            JObject review = (JObject)current[Slot(section)];
            string identity = (string)confirmed["confirmationHash"] ?? (string)confirmed["candidateHash"];
            if ((string)review["confirmationHash"] != identity)
                return Fail("The files changed after they were confirmed. Select Publish again to review the current list.");
            Stage("Staging the confirmed files…");
            string package = Path.Combine(job, "package.json");
            File.WriteAllText(package, new JObject
            {
                ["section"] = section, ["expansion"] = request["expansion"], ["note"] = request["note"],
                ["confirmationHash"] = identity, ["signed"] = false, ["review"] = review
            }.ToString(Formatting.Indented));
            JObject pending = (JObject)confirmed.DeepClone();
            pending["built"] = package;
            pending["signing"] = false;
            pending["published"] = false;
            JObject result = Fail("Staged " + (long)review["changed"] + " changed files in " + package
                + ". This stand-in signs nothing, so nothing was signed or uploaded.");
            result[Slot(section)] = pending;
            result["publication"] = new JObject { ["section"] = section, ["built"] = package, ["signed"] = false, ["uploaded"] = false };
            return result;
        }

        private static JObject Status(JObject request)
        {
            string built = (string)request["review"]?["built"];
            string message = built != null && File.Exists(built)
                ? "No server holds this publication: this stand-in signs and uploads nothing. Its staged list is " + built + "."
                : "No server holds this publication, and its staged list is no longer on disk.";
            return new JObject
            {
                ["ok"] = true,
                ["serverStatus"] = new JObject { ["state"] = "unknown", ["message"] = message.Length > 600 ? message.Substring(0, 600) : message }
            };
        }

        /// <summary>
        /// The review of a section from its compared folders: "client" has a row per client
        /// folder, any other section its own files. Null when no folder is named for it.
        /// </summary>
        private static JObject Review(JObject request, string section, JObject components)
        {
            var review = new JObject { ["section"] = section, ["expansion"] = request["expansion"], ["note"] = request["note"] ?? "" };
            List<JObject> files;
            if (section == "client")
            {
                if (!components.HasValues) return null;
                var rows = new JArray();
                foreach (JProperty row in components.Properties().Where(row => (bool)row.Value["available"]))
                    rows.Add(new JObject { ["name"] = row.Value["name"], ["files"] = row.Value["files"], ["changed"] = row.Value["changed"] });
                review["rows"] = rows;
                files = rows.SelectMany(row => row["files"]).Cast<JObject>().ToList();
            }
            else
            {
                JObject component = (JObject)components[section] ?? Compare(request, section);
                if (component == null) return null;
                if (!(bool)component["available"])
                {
                    review["changed"] = 0;
                    review["unavailable"] = component["unavailable"];
                    return review;
                }
                review["files"] = component["files"];
                files = ((JArray)component["files"]).Cast<JObject>().ToList();
            }
            List<JObject> changed = files.Where(file => (string)file["status"] != "same").ToList();
            review["changed"] = changed.Count;
            review["uploadFiles"] = changed.Count;
            review["uploadBytes"] = changed.Sum(file => (long?)file["afterSize"] ?? 0);
            // The hash covers what is to be published, not when it was compared.
            review["confirmationHash"] = Sha256(Encoding.UTF8.GetBytes(new JObject
            {
                ["section"] = section, ["expansion"] = review["expansion"], ["note"] = review["note"],
                ["files"] = new JArray(files.Select(file => file.DeepClone()))
            }.ToString(Formatting.None)));
            return review;
        }

        /// <summary>
        /// The files of the folder the request names for a section, each with its SHA-256 and size.
        /// Null when the request names no folder for it.
        /// </summary>
        private static JObject Compare(JObject request, string section)
        {
            string folder = Folder(request, section);
            if (string.IsNullOrWhiteSpace(folder)) return null;
            var component = new JObject { ["name"] = Names[section], ["comparedUtc"] = DateTime.UtcNow.ToString("o") };
            if (!Directory.Exists(folder))
            {
                component["available"] = false;
                component["changed"] = 0;
                component["files"] = new JArray();
                component["unavailable"] = Label(section) + ": the folder " + folder + " does not exist.";
                return component;
            }
            Stage("Listing the " + Label(section) + " files…");
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string[] paths = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.Ordinal).ToArray();
            var files = new JArray();
            for (int i = 0; i < paths.Length; i++)
            {
                string relative = paths[i].Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                Progress("Hashing the " + Label(section) + " files…", relative, i, paths.Length);
                files.Add(new JObject
                {
                    ["path"] = relative, ["status"] = "added", ["before"] = null,
                    ["after"] = Sha256(File.ReadAllBytes(paths[i])), ["beforeSize"] = null,
                    ["afterSize"] = new FileInfo(paths[i]).Length
                });
            }
            Progress("Hashed the " + Label(section) + " files.", "", paths.Length, paths.Length);
            component["available"] = true;
            component["files"] = files;
            component["changed"] = files.Count;
            component["message"] = NoServer;
            return component;
        }

        private static string Folder(JObject request, string section)
        {
            switch (section)
            {
                case "exe":
                case "patch":
                    return (string)request["sourceFolders"]?[section];
                // The Control Panel is an add-on, checked in the add-ons source folder.
                case "controlpanel":
                    return (string)request["sourceFolders"]?["addons"];
                case "graphics":
                    return (string)request["graphicsBundle"];
                case "launcher":
                    return (string)request["launcherFolder"];
                case "addons":
                    return (string)request["addonsFolder"];
                // The request names no folder for the renderer.
                default:
                    return null;
            }
        }

        private static string Slot(string section)
        {
            return section == "launcher" || section == "addons" || section == "renderer" ? section : "client";
        }

        private static string Label(string section)
        {
            return section == "client" ? "client" : Names[section];
        }

        private static void Stage(string message)
        {
            Output.WriteLine("PUBLISHER_STAGE:" + message);
        }

        private static void Progress(string message, string file, long completed, long total)
        {
            var line = new JObject
            {
                ["schema"] = 1, ["phase"] = "prepare", ["message"] = message, ["file"] = file, ["unit"] = "files",
                ["completed"] = completed, ["total"] = total, ["uploadBytes"] = 0, ["reusedBytes"] = 0
            };
            // Without the launcher's job id the progress stays schema 1, which names no job.
            if (JobId != null && Regex.IsMatch(JobId, "^[a-f0-9]{32}$"))
            {
                line["schema"] = 2;
                line["jobId"] = JobId;
                line["source"] = Source;
                line["sequence"] = ++sequence;
                line["utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
                line["stage"] = "prepare";
                line["step"] = "hash";
                line["origin"] = "local";
            }
            Output.WriteLine("PUBLISHER_PROGRESS:" + line.ToString(Formatting.None));
        }

        private static JObject Fail(string message)
        {
            return new JObject { ["ok"] = false, ["message"] = message };
        }

        private static void Write(JObject result)
        {
            // The launcher reads the result as soon as it sees PUBLISHER_COMPARISON:, while the
            // final result may be overwriting it, so it is written whole under another name and
            // moved into place, as the launcher's AtomicFile does; it is never seen half written.
            string temporary = resultPath + ".new";
            File.WriteAllText(temporary, result.ToString(Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(resultPath)) File.Replace(temporary, resultPath, null);
            else File.Move(temporary, resultPath);
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }
}
