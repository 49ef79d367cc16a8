using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// What an import is asked to do on top of its rule.
    /// </summary>
    public class ImportProcessParameters
    {
        public int LogNumber { get; set; }
        /// <summary>
        /// Written to the rule's log when the import starts.
        /// </summary>
        public string FirstLogHeader { get; set; }
        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; }
        public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }
        /// <summary>
        /// DateTime.MaxValue when not set.
        /// </summary>
        public DateTime ImportFromTS { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// DateTime.MaxValue for an open end.
        /// </summary>
        public DateTime ImportUntilTS { get; set; } = DateTime.MaxValue;
        public bool QueryNewEntitiesOnly { get; set; }
        /// <summary>
        /// A single item to import: a serial number or an e-mail address.
        /// </summary>
        public string ImportItemOnly { get; set; }
        public bool UseImportContinuation { get; set; }
    }

    /// <summary>
    /// How far a paged import has come.
    /// </summary>
    public class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }
        public string LastItemProcessed { get; set; }
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }

        /// <summary>
        /// Logs the page and the total so far into the rule's log, and saves it.
        /// </summary>
        public void OnPageComplete(string processName, ImportRule rule)
        {
            rule.Logger.LogInformation(processName + ": page " + CurrentPage + " of " + PageSize + " done, " + TotalProcessed + " items so far, the last one " + LastItemProcessed);
            rule.CommitLog(LogStatus.InProgress);
        }
    }

    /// <summary>
    /// Turns items of a source (S) into entities (T) and saves them, page by page; U is what the
    /// source needs to find the next page.
    /// </summary>
    public interface IExternalEntityConverter<S, T, U>
    {
        ImportRule ImpRuleDefinition { get; set; }
        int PageSize { get; set; }
        FieldValueCollection AdditionalFieldValues { get; set; }
        ImportProcessParameters Parameters { get; set; }

        T ImportOne(S sourceObj, ImportProcess<S, T, U> importProcess);
        bool BeforeStartImport(ImportProcess<S, T, U> importProcess);
        bool FillSpecificData(S sourceObj, T targetObject);
        bool ValidateAdd(S sourceObj, ImportProcess<S, T, U> importProcess);
        int GetExternalIDField();
        bool AfterPageImport(object param1, ref U param2);
        string GetCommonID(S sourceEntity);
        string GetCommonID(T targetEntity);
        bool GetPageToImport(object param1, ref U param2, ref IList<S> nextPageToImport);
    }

    /// <summary>
    /// Imports the pages of a source into a project through a converter, under an import rule.
    /// </summary>
    public class ImportProcess<S, T, U>
    {
        public Profiler _profiler = new Profiler();

        private readonly VNProject _targetProject;

        /// <summary>
        /// The rule decides whether new items are added and existing ones updated.
        /// </summary>
        public ImportProcess(VNProject targetProject, ImportRule rule, ImportProcessParameters parameters)
        {
            _targetProject = targetProject;
            RuleDefinition = rule;
            Parameters = parameters ?? new ImportProcessParameters();
            Parameters.ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)rule.ImportNewItemsAndSync;
        }

        public IExternalEntityConverter<S, T, U> Converter { get; private set; }

        public ImportRule RuleDefinition { get; }

        public ImportProcessParameters Parameters { get; }

        /// <summary>
        /// Imports the first page and then each next page that the converter gives, until it says
        /// to stop, gives no page or gives one already imported, or the rule's maximum is reached.
        /// The process moves the paging state on itself.
        /// </summary>
        public void Import(object firstPage, ref U state, IExternalEntityConverter<S, T, U> converter)
        {
            Converter = converter;
            if (!converter.BeforeStartImport(this)) return;
            if (!string.IsNullOrEmpty(Parameters.FirstLogHeader)) RuleDefinition.Logger.LogInformation(Parameters.FirstLogHeader);
            List<object> imported = new List<object>();
            object page = firstPage;
            while (page is IList<S> items && !imported.Contains(page))
            {
                imported.Add(page);
                foreach (S item in items)
                {
                    if (RuleDefinition.MaxToProcess > 0 && RuleDefinition.TotalProcessed >= RuleDefinition.MaxToProcess)
                    {
                        RuleDefinition.Logger.LogInformation("Stopped after the rule's maximum of " + RuleDefinition.MaxToProcess + " items");
                        return;
                    }
                    if (converter.ValidateAdd(item, this)) converter.ImportOne(item, this);
                    RuleDefinition.TotalProcessed++;
                }
                if (!converter.AfterPageImport(page, ref state)) return;
                IList<S> next = null;
                if (!converter.GetPageToImport(page, ref state, ref next) || next == null) return;
                if (next is U nextState) state = nextState;
                page = next;
            }
        }

        /// <summary>
        /// The record whose external ID field holds the external ID, or else the one whose unique
        /// fields hold the values' values; both only among those that meet the extra condition.
        /// Null when none does.
        /// </summary>
        public DtsRecord FindExistingMatchingEntity(string externalId, FieldValueCollection values, int[] uniqueFieldIDs, SQLStatementBuilder extraCondition)
        {
            Field externalIDField = _targetProject.Fields.GetField(Converter.GetExternalIDField());
            if (!string.IsNullOrEmpty(externalId) && externalIDField != null)
            {
                DtsRecord found = FirstRecord(extraCondition, new[] { new KeyValuePair<Field, string>(externalIDField, externalId) });
                if (found != null) return found;
            }
            List<KeyValuePair<Field, string>> unique = uniqueFieldIDs.Select(id => new KeyValuePair<Field, string>(_targetProject.Fields.GetField(id), values.GetValueS(id)))
                .Where(u => u.Key != null && u.Value != "").ToList();
            return unique.Count == 0 ? null : FirstRecord(extraCondition, unique);
        }

        private DtsRecord FirstRecord(SQLStatementBuilder extraCondition, IEnumerable<KeyValuePair<Field, string>> equalFields)
        {
            SQLStatementBuilder sql = extraCondition?.Clone() ?? new SQLStatementBuilder();
            foreach (KeyValuePair<Field, string> equal in equalFields)
                sql.AddEqualCondition(equal.Key.Name, equal.Value);
            int[] ids = _targetProject.Records.GetIDs(sql);
            return ids.Length == 0 ? null : _targetProject.Records.GetRecord(ids.Min());
        }
    }
}
