/*
 * Adds to the configuration project the records an integration needs before it is used, through
 * the project's record API rather than raw SQL. The Google Workspace rule is looked up by entity
 * and source type, not by name, so renaming it does not lead to a second one.
 */
using MqUtilsNET;

using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// Configuration records that integrations need before they run.
    /// </summary>
    public class ConfigurationSetupData
    {
        public const string GOOGLE_INTEGRATION_NAME = "Google Workspace";

        private readonly VNProject _configProject;

        public ConfigurationSetupData(VNProject configProject)
        {
            _configProject = configProject;
        }

        /// <summary>
        /// Adds the Google Workspace integration's import rule, disabled, when there is none.
        /// </summary>
        public void Setup_Google_Integration()
        {
            // Any existing identity-provider rule from Google, enabled or not, stops the insert.
            if (ImportRuleCollection.Load(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Google, _configProject.Session).Any()) return;
            FieldValueCollection values = _configProject.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.TypeOption.ImportRule);
            values.Add(ConfigurationItem.DtsFields.Name, GOOGLE_INTEGRATION_NAME);
            values.Add(ConfigurationItem.DtsFields.ImportEntityType, (int)ImportRule.ImportEntityType.IdentityProvider);
            values.Add(ConfigurationItem.DtsFields.ImportSource, (int)ImportRule.SourceSystemType.Google);
            values.Add(ConfigurationItem.DtsFields.Enabled, (int)YesNo.Values.No);
            _configProject.Records.Create(values);
        }
    }
}
