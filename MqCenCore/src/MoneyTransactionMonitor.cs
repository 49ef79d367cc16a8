using CyneZo;

using System;
using System.Data;

namespace MqCenCore
{
    /// <summary>
    /// A record of the money transactions project: an amount paid on a date, for an asset.
    /// </summary>
    public class MoneyTransaction
    {
        public static class Defs
        {
            public const string MoneyTransactionsTableName = "tblMoneyTransactions";
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField Amount = new DeclaredDtsField(2, "Amount", DataType.Decimal);
            public static readonly DeclaredDtsField Transaction_Date = new DeclaredDtsField(3, "Transaction_Date", DataType.DateTime);
            /// <summary>
            /// The ID of the asset the money was paid for.
            /// </summary>
            public static readonly DeclaredDtsField Asset = new DeclaredDtsField(4, "Asset", DataType.Number);
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(5, "Description");
        }
    }

    /// <summary>
    /// Creates the money transactions of the assets' costs.
    /// </summary>
    public class MoneyTransactionMonitor
    {
        /// <summary>
        /// Each asset with a cost and no related money transaction gets one of its cost, dated
        /// its purchase date or else now, and is linked to it.
        /// </summary>
        public void Process(MqCensusSessionCore session)
        {
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            VNProject transactions = session.Projects.Get(VNProject.ProjTemplate.MoneyTransactions);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(Asset.DtsFields.Cost);
            sql.AddCondition_IsNull(Asset.DtsFields.Related_Money_Transaction);
            DataTable table = assets.Records.Get(sql, 0, null);
            if (table == null) return;
            foreach (DataRow row in table.Rows)
            {
                DtsRecord asset = new DtsRecord(assets, row);
                DateTime purchased = asset.GetFieldValueD(Asset.DtsFields.Purchase_Date);
                FieldValueCollection values = transactions.FieldValuesToSave();
                values.Add(MoneyTransaction.DtsFields.Amount, asset.GetFieldValue(Asset.DtsFields.Cost));
                values.Add(MoneyTransaction.DtsFields.Transaction_Date, purchased == DateTime.MinValue ? DateTime.Now : purchased);
                values.Add(MoneyTransaction.DtsFields.Asset, asset.ID);
                values.Add(MoneyTransaction.DtsFields.Description, "Purchase of " + asset.GetFieldValueS(Asset.DtsFields.Name));
                int id = transactions.Records.Create(values);
                if (id > 0) asset.UpdateField(Asset.DtsFields.Related_Money_Transaction, id);
            }
        }
    }
}
