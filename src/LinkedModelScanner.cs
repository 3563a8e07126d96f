/*
 * Reads the Revit links of a host document without changing it and serializes them to camel-case
 * JSON. BuildLinkedModelsJson builds a primary-model record from the document's title and path,
 * then one record for each RevitLinkInstance found in the document. Each record draws its load
 * status, path and name from the instance's RevitLinkType. MapStatus normalizes the status text,
 * and GuessLinkType picks a discipline label from the name and path. The payload also carries the
 * number of linked records as Count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace tormemex.WebSocket
{
    /// <summary>
    /// Legge i modelli linkati Revit e produce il JSON attuale:
    /// primaryModel + linkedModels[] con id, nome, stato, path.
    /// Non modifica nulla nel modello.
    /// </summary>
    public static class LinkedModelScanner
    {
        /// <summary>
        /// Camel-case naming turns the payload properties into keys such as primaryModel,
        /// linkedModels and count. Null properties are omitted, but the builders below fill every
        /// string field with a value or an empty string.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// A null document still yields valid JSON: a primary model with empty strings, an empty
        /// linkedModels array and count 0.
        /// </summary>
        public static string BuildLinkedModelsJson(Document doc)
        {
            var primary = BuildPrimaryModel(doc);
            var linked = BuildLinkedModels(doc);

            // Count equals the number of records built, not the number of link instances, because
            // instances whose type does not resolve to a RevitLinkType are skipped.
            var payload = new LinkedModelsPayload
            {
                PrimaryModel = primary,
                LinkedModels = linked,
                Count = linked.Count,
            };

            return JsonSerializer.Serialize(payload, JsonOptions);
        }

        private static PrimaryModelPayload BuildPrimaryModel(Document doc)
        {
            if (doc == null)
            {
                return new PrimaryModelPayload
                {
                    Name = string.Empty,
                    Path = string.Empty,
                    Id = string.Empty,
                };
            }

            // A blank or whitespace title becomes "Untitled", and the same trimmed title is reused
            // as Id.
            var title = string.IsNullOrWhiteSpace(doc.Title) ? "Untitled" : doc.Title.Trim();
            // An unsaved document has no PathName, so it reports an empty path.
            var path = string.IsNullOrWhiteSpace(doc.PathName) ? string.Empty : doc.PathName.Trim();

            return new PrimaryModelPayload
            {
                Name = title,
                Path = path,
                Id = title,
            };
        }

        private static List<LinkedModelPayload> BuildLinkedModels(Document doc)
        {
            var result = new List<LinkedModelPayload>();
            if (doc == null)
                return result;

            // Collects every RevitLinkInstance in the host. A link file placed three times gives
            // three records that share the same type data but each have their own element Id.
            var linkInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            // An instance whose type id does not resolve to a RevitLinkType is skipped and adds
            // nothing to the result.
            foreach (var linkInstance in linkInstances)
            {
                // RevitLinkType vive sul documento host: query diretta per ElementId
                if (!(doc.GetElement(linkInstance.GetTypeId()) is RevitLinkType linkType))
                    continue;

                var loadStatus = linkType.GetLinkedFileStatus();
                var statusRaw = loadStatus.ToString();
                // Only LinkedFileStatus.Loaded counts as loaded. Every other status keeps isLoaded
                // false and is passed to MapStatus by its enum name.
                var isLoaded = loadStatus == LinkedFileStatus.Loaded;

                // A link without an external file reference gets an empty path. Otherwise its
                // absolute model path is converted to the form shown to users.
                var extRef = linkType.GetExternalFileReference();
                var pathRaw = extRef != null
                    ? ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath())
                    : string.Empty;

                // Name falls back to the path's file name, and then to "Linked Model", only when
                // the type name is null. Id is the instance's element id written as a decimal
                // string.
                result.Add(new LinkedModelPayload
                {
                    Name = linkType.Name ?? Path.GetFileName(pathRaw) ?? "Linked Model",
                    Id = linkInstance.Id.Value.ToString(),
                    Status = MapStatus(statusRaw, isLoaded),
                    StatusRaw = statusRaw,
                    PathType = linkType.PathType.ToString(),
                    Path = pathRaw ?? string.Empty,
                    Type = GuessLinkType(linkType.Name, pathRaw),
                    IsLoaded = isLoaded,
                });
            }

            return result;
        }

        /// <summary>
        /// Loaded gives "OK", "NotFound" gives "NOT_FOUND" and "Unloaded" gives "UNLOADED". Any
        /// other enum name passes through unchanged, so it appears verbatim in both Status and
        /// StatusRaw.
        /// </summary>
        private static string MapStatus(string statusRaw, bool isLoaded)
        {
            if (isLoaded)
                return "OK";

            if (statusRaw == "NotFound")
                return "NOT_FOUND";

            if (statusRaw == "Unloaded")
                return "UNLOADED";

            return statusRaw;
        }

        /// <summary>
        /// Joins name and path in lower case and tests keywords in order, so the first match wins.
        /// "str" not preceded by a letter, or "struct", gives structure; then mep, hvac or elec
        /// gives mep; then arch gives architecture; otherwise the result is "linked". For example,
        /// "Proj_STR.rvt" becomes "proj_str.rvt", where "str" follows an underscore, so it gives
        /// "structure". A name containing both "mep" and "_str" also gives "structure" because that
        /// test runs first.
        /// </summary>
        private static string GuessLinkType(string name, string path)
        {
            var haystack = $"{name ?? string.Empty} {path ?? string.Empty}".ToLowerInvariant();
            if (System.Text.RegularExpressions.Regex.IsMatch(haystack, "(?<![a-z])str") || haystack.Contains("struct"))
                return "structure";
            if (haystack.Contains("mep") || haystack.Contains("hvac") || haystack.Contains("elec"))
                return "mep";
            if (haystack.Contains("arch"))
                return "architecture";
            return "linked";
        }

        private sealed class LinkedModelsPayload
        {
            public PrimaryModelPayload PrimaryModel { get; set; }
            public List<LinkedModelPayload> LinkedModels { get; set; }
            public int Count { get; set; }
        }

        private sealed class PrimaryModelPayload
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Id { get; set; }
        }

        /// <summary>
        /// IsLoaded repeats the Status == "OK" test as a boolean. PathType is the name of the link
        /// type's PathType enum value.
        /// </summary>
        private sealed class LinkedModelPayload
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string Status { get; set; }
            public string StatusRaw { get; set; }
            public string PathType { get; set; }
            public string Path { get; set; }
            public string Type { get; set; }
            public bool IsLoaded { get; set; }
        }
    }
}
