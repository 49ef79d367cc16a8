/*
 * Gathers user logon activity from logon CSV files in a shared folder and writes a summary, the
 * machine's BIOS serial number and the installed version to a customer record. SendActivity reads
 * the files, asks the data manager for the last active user and per-month logon figures, and
 * stores them in fields. It then calls UpdateMultipleFieldsOnVSN when a customer record ID is
 * found. UpdateMultipleFieldsOnVSN reads those fields, so calling it before SendActivity sends
 * null for the three logon values.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace ServiceCensusCore
{
    public class VZLogonFileManager
    {
        private readonly MqCensusSessionCore session;
        /// <summary>
        /// Resolved once, when the manager is created.
        /// </summary>
        string MQFolderPath = BRAVOVIOInstallationPaths.CommonFilesMQFolder();
        /// <summary>
        /// This field and the next two are set by SendActivity and read by
        /// UpdateMultipleFieldsOnVSN.
        /// </summary>
        string mostRecentLogonUser;
        string mostRecentLogonDate;
        string logonsInfoByMonths;
        VZFileNameGenerator nameGenerator = new VZFileNameGenerator();
        VZLogonFileReader fileReader= new VZLogonFileReader();
        VZDataManager _dataLogonsManager = new VZDataManager();
        VZClientVNS _clientVNS = new VZClientVNS();

        public VZLogonFileManager(MqCensusSessionCore session)
        {
            this.session = session;
        }



        public void SendActivity(int fromLastDays)
        {
            // The day range is anchored to the newest date found among MqLogons*.csv file names,
            // not to today.
            DateTime dateOnTheName = nameGenerator.getMoreRecentDate(MQFolderPath,"MqLogons*.csv");
            // Fills nameGenerator.FilesNamesList, which the reader uses on the next line.
            nameGenerator.CreateLogonsFilesNamesFromLastNDays(fromLastDays, dateOnTheName);

            var dataList = fileReader.Read(MQFolderPath, nameGenerator.FilesNamesList);

            // The data table must be loaded before the summary queries below.
            _dataLogonsManager.SetDataOnDataTable(dataList);

            var lastActiveUserData = _dataLogonsManager.GetUserLastActiveData();
            var logonsUserByMonthsData = _dataLogonsManager.GetLogonsUserByMonths();

            var logonsData = FormatLogonsData(lastActiveUserData, logonsUserByMonthsData);



            var(user, date) = _dataLogonsManager.GetUserClientLastActiveData();
            mostRecentLogonUser = user;
            mostRecentLogonDate = date;
            logonsInfoByMonths = logonsData;

            // The record is looked up by the session's public URL. A result of 0 or less means
            // none was found; nothing is sent, though the fields above are already updated.
            int customerRecordID = _clientVNS.GetCustomerProductID(session.PublicURL());

            if(customerRecordID > 0)
            {
                UpdateMultipleFieldsOnVSN(customerRecordID);
            }
           
        }

        /// <summary>
        /// Each pair is a field ID and its text value; the serial number is read from WMI at call
        /// time.
        /// </summary>
        public void UpdateMultipleFieldsOnVSN(int customerRecordID)
        {
            var fieldData = new List<(int, string)>()
            {
                (Asset.DtsFields.LastActiveTime.ID, mostRecentLogonDate) ,
                (Asset.DtsFields.Top_Console_User.ID, mostRecentLogonUser) ,
                (Asset.DtsFields.LogonsInformation.ID, logonsInfoByMonths),
                (Asset.DtsFields.SerialNumber.ID, GetSerialNumber()),
                (Asset.DtsFields.Version.ID,BRAVOVIOInstallationPaths.CurrentVersion())
            };

            List<FieldValue> fieldValueList = GenerateFieldValueList(fieldData);

            _clientVNS.UpdateMultipleFields(customerRecordID, fieldValueList);
        }


        public List<FieldValue> GenerateFieldValueList(List<(int, string)> fieldData)
        {
            List<FieldValue> fieldValueList = new List<FieldValue>();
            foreach (var fldData in fieldData)
            {
                var fldWithValue = GenerateValueToUpdate(fldData.Item1, fldData.Item2);
                fieldValueList.Add(fldWithValue);
            }
            return fieldValueList;

        }
        /// <summary>
        /// Builds a value addressed by numeric field ID, with an empty GlobalID.
        /// </summary>
        public FieldValue GenerateValueToUpdate(int fieldID, string valueToSave)
        {

            return new FieldValue
            {
                GlobalID = "",
                ID = fieldID,
                Value = valueToSave
            };

        }

        /// <summary>
        /// Returns a leading line break, then both strings joined by one space and a final line
        /// break; for u1 and m1 on Windows the result is "\r\nu1 m1\r\n".
        /// </summary>
        public string FormatLogonsData(string lastActiveUserData, string logonsUserByMonthsData)
        {
            StringBuilder logonsData = new StringBuilder();

      
            logonsData.AppendLine();
            logonsData.AppendLine(string.Format("{0} {1}", lastActiveUserData, logonsUserByMonthsData));


            return logonsData.ToString();
        }

        /// <summary>
        /// Queries the WMI Win32_BIOS class and keeps the serial of the last object returned. A
        /// null or empty serial yields "Not Serial Number", and a failure returns an error text;
        /// either text is what gets saved to the SerialNumber field.
        /// </summary>
        public string GetSerialNumber()
        {
            try
            {
                string serialnumber = string.Empty;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");

             
               foreach(ManagementObject mo in searcher.Get())
                {
                    serialnumber = mo["SerialNumber"]?.ToString();
                }
             
                return String.IsNullOrEmpty(serialnumber)? "Not Serial Number": serialnumber;
            }
            catch(Exception e)
            {
                return $"Error when Get Serial Number: {e.Message}";
            } 
        }
       
    }


}
