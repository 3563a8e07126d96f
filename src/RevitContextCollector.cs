/*
 * Builds a one-shot JSON snapshot of Revit state: the active document, its phases and levels, the
 * active view, the user's selection, the ten largest categories in the view, and parameter names.
 * It works from the command data's active UI document, falling back to the first open document.
 * Recoverable problems are collected in an errori list that is sent with the snapshot instead of
 * stopping it. The output keys are the anonymous-type property names, serialized by
 * Newtonsoft.Json on a single line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace tormemex.WebSocket
{
    public static class RevitContextCollector
    {
        public static string GetCurrentContextJson(ExternalCommandData commandData)
        {
            var errors = new List<string>();
            var uiApp = commandData?.Application;
            var uiDoc = uiApp?.ActiveUIDocument;
            var doc = uiDoc?.Document;

            // When there is no active UI document, the first document in the application's
            // collection is wrapped in a new UIDocument. The selection and view below are then
            // read from that wrapper.
            if (uiDoc == null && uiApp?.Application != null)
            {
                try
                {
                    var firstDoc = uiApp.Application.Documents.Cast<Document>().FirstOrDefault();
                    if (firstDoc != null)
                    {
                        uiDoc = new UIDocument(firstDoc);
                        doc = firstDoc;
                    }
                }
                catch (Exception fallbackEx)
                {
                    errors.Add("Unable to obtain an open document: " + fallbackEx.Message);
                }
            }

            // The UI document's view is preferred, and the document's own active view is used only
            // if that is null.
            var activeView = uiDoc?.ActiveView ?? doc?.ActiveView;

            if (activeView == null)
            {
                errors.Add("ActiveView non rilevata. Assicurati che un documento sia aperto e attivo in primo piano.");
            }

            var conteggioCategorie = new List<object>();
            // Counts non-type elements in the active view grouped by category name, puts elements
            // without a category under "Altro", and keeps the ten largest groups. Example: 120
            // walls, 40 doors and 5 uncategorized elements give Walls 120, Doors 40, Altro 5, in
            // that order.
            if (activeView != null && doc != null)
            {
                try
                {
                    conteggioCategorie = new FilteredElementCollector(doc, activeView.Id)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .GroupBy(e => e.Category?.Name ?? "Altro")
                        .Select(g => new { nome = g.Key, conteggio = g.Count() })
                        .OrderByDescending(x => x.conteggio)
                        .Take(10)
                        .Cast<object>()
                        .ToList();
                }
                catch (Exception collectorEx)
                {
                    errors.Add("Errore nel conteggio elementi: " + collectorEx.Message);
                }
            }

            // Levels are sorted by elevation in Revit's internal units. This query is not inside a
            // try block, so an exception here propagates to the caller.
            var livelli = doc != null
                ? new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => new { nome = l.Name, quotaSlm = l.Elevation })
                    .Cast<object>()
                    .ToList()
                : new List<object>();

            // Filled only when the active view is a sheet or a schedule; for any other view it is
            // serialized as null.
            object dettagliViewTemplate = null;

            if (activeView is ViewSheet sheet && doc != null)
            {
                // The first title block placed on the sheet supplies nomeTitleBlock, which is null
                // for a sheet without one.
                var titleBlockEl = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .FirstOrDefault();

                dettagliViewTemplate = new
                {
                    numero = sheet.SheetNumber,
                    nomeTitleBlock = titleBlockEl?.Name,
                    numeroViewport = sheet.GetAllViewports().Count,
                };
            }
            else if (activeView is ViewSchedule schedule)
            {
                // Lists the schedule's field names in field order, together with its category id
                // as a string.
                dettagliViewTemplate = new
                {
                    campiStampati = schedule.Definition.GetFieldOrder().Select(fId =>
                        schedule.Definition.GetField(fId).GetName()).ToList(),
                    categoria = schedule.Definition.CategoryId.ToString(),
                };
            }

            // timestamp is local time of day only. vistaAttiva is null when no view was found. The
            // selection count and the first ten ids come from separate GetElementIds calls.
            // Parameter names are de-duplicated, sorted and capped at 50.
            var ctx = new
            {
                tipo = "CONTEXT_UPDATE",
                timestamp = DateTime.Now.ToString("HH:mm:ss"),
                documentoAttivo = new
                {
                    versioneRevit = uiApp?.Application?.VersionNumber ?? "unknown",
                    lingua = uiApp?.Application?.Language.ToString() ?? "unknown",
                    nome = doc?.Title ?? "Nessun documento",
                    isFamilia = doc?.IsFamilyDocument ?? false,
                    fasi = doc != null
                        ? doc.Phases.Cast<Phase>().Select(p => p.Name).ToList()
                        : new List<string>(),
                    livelli,
                },
                vistaAttiva = activeView != null ? new
                {
                    nome = activeView.Name,
                    tipo = activeView.ViewType.ToString(),
                    id = activeView.Id.Value.ToString(),
                    maestroLivello = activeView.GenLevel?.Name ?? "N/A",
                    dettagliViewTemplate,
                } : null,
                selezioneUtente = new
                {
                    numeroElementiSelezionati = uiDoc?.Selection?.GetElementIds()?.Count ?? 0,
                    idPrimi10 = uiDoc?.Selection?.GetElementIds() != null
                        ? uiDoc.Selection.GetElementIds().Take(10).Select(id => id.Value.ToString()).ToList()
                        : new List<string>(),
                },
                categorieInVista = conteggioCategorie,
                parametriSchedulabili = doc != null
                    ? new FilteredElementCollector(doc)
                        .OfClass(typeof(ParameterElement))
                        .Cast<ParameterElement>()
                        .Select(p => p.Name)
                        .Distinct()
                        .OrderBy(n => n)
                        .Take(50)
                        .ToList()
                    : new List<string>(),
                errori = errors,
            };

            return JsonConvert.SerializeObject(ctx, Formatting.None);
        }
    }
}
