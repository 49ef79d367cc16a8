/*
 * Reads a POP mailbox through a Chilkat MailMan and returns the UIDLs of the messages to integrate
 * in the next bundle. GetMessages configures the connection from the integration and project
 * settings, gets the message count, then calls FindFirstMessageToProcess. That method
 * binary-searches the mailbox by received date for the first message at or after the resume
 * timestamp, then backs up over earlier messages that carry the same timestamp. GetMessages then
 * widens the bundle until its first and last messages have different timestamps or the bundle
 * reaches the end of the mailbox, and walks that range, skipping recently seen messages. The mail
 * manager, message count and resume timestamp are kept in fields that GetMessages sets before
 * FindFirstMessageToProcess reads them.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using System.Reflection;
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;
using static MqUtilsNET.MqEventLog;
using Microsoft.VisualBasic.CompilerServices;
using Chilkat;
using System.Runtime.InteropServices;
using System.Linq;

namespace MqPop
{

	public class MqMessageReader
	{

        /// <summary>
        /// Set by GetMessages from its argument; FindFirstMessageToProcess reads headers only
        /// through this field and returns -1 if it is still null.
        /// </summary>
        private MailMan chilkatMailManager;
        /// <summary>
        /// Resume timestamp: the caller's override when one is given, otherwise the integration's
        /// TimeStamp. FindFirstMessageToProcess compares each probed message's received date
        /// against it.
        /// </summary>
        private DateTime lastProcessedMsgDate;
        /// <summary>
        /// Message count from the server or from the caller's override; the binary search and the
        /// bundle clamping treat messages as numbered 1 through this value.
        /// </summary>
        private int totalMessageCount;
        private readonly MqFileLog objFileLog;

        public MqMessageReader()
		{
		}

		/// <summary>
		/// Copies host, credentials, port and SSL from the integration onto the mail manager, then
		/// sets the connect and read timeouts from project configuration. An empty setting takes
		/// the basConstants default, and a setting that Convert.ToInt32 rejects also falls back to
		/// that default through the catch blocks below.
		/// </summary>
		public void ConfigureMailManager(ref MailMan mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
		{
			const string METHOD_NAME = "ConfigureMailManager";
			var cim = new ConfigurationItemManager();
			string connectTimeout;
			string readTimeout;

			mailManager.MailHost = integration.Hostname;
			mailManager.PopUsername = integration.Mailbox;
			mailManager.PopPassword = integration.Password;
			mailManager.MailPort = integration.Port;
			mailManager.PopSsl = integration.UseSSL;

			connectTimeout = cim.GetPropertyValue(ConfigurationItemManager.Property.POP_Connect_Timeout, project);
			readTimeout = cim.GetPropertyValue(ConfigurationItemManager.Property.POP_Read_Timeout, project);

			// Strings.Len returns 0 for both null and empty strings, so a missing configuration
			// value also takes the default.
			if (Strings.Len(connectTimeout) == 0)
			{
				connectTimeout = Conversions.ToString(basConstants.POP_CONNECTION_TIMEOUT_DEFAULT);
			}

			if (Strings.Len(readTimeout) == 0)
			{
				readTimeout = Conversions.ToString(basConstants.POP_READ_TIMEOUT_DEFAULT);
			}

            try
			{
				mailManager.ConnectTimeout = Convert.ToInt32(connectTimeout);
			}
			catch (Exception ex)
			{
				// SetProjectError and ClearProjectError keep the VB runtime's Err state in step
				// with the handled exception; the actual recovery is assigning the default
				// timeout.
				ProjectData.SetProjectError(ex);
				mailManager.ConnectTimeout = Convert.ToInt32(basConstants.POP_CONNECTION_TIMEOUT_DEFAULT);
				ProjectData.ClearProjectError();
			}

			try
			{
				mailManager.ReadTimeout = Convert.ToInt32(readTimeout);
			}
			catch (Exception ex2)
			{
				ProjectData.SetProjectError(ex2);
				mailManager.ReadTimeout = Convert.ToInt32(basConstants.POP_READ_TIMEOUT_DEFAULT);
				ProjectData.ClearProjectError();
			}

			// The logged values are the configuration strings (or the defaults substituted for
			// empty ones), not the integers assigned above.
			MqUtilsNET.MqEventLog.LogInformation("Mailman is using a Connect timeout of '" + connectTimeout + "' as well as a Read timeout of '" + readTimeout + "'.", EventLogLevel.MINIMUM_REQUIRED, METHOD_NAME);

		}

        /// <summary>
        /// Asks the server for the message count with CheckMail. Any exception is rethrown as a
        /// wrapped exception whose text includes the integration name and MailMan.LastErrorText. A
        /// non-exceptional return value such as -1 is passed back unchanged for the caller to
        /// inspect.
        /// </summary>
        public int GetTotalMessagesInMailbox(MailMan mailManager, IMqMailIntegration integration)
        {
            try
            {
                return mailManager.CheckMail();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                string strMessage = "Error connecting to server for integration: " + integration.Name + Environment.NewLine + Environment.NewLine + "Additional Information: " + Environment.NewLine + Environment.NewLine + mailManager.LastErrorText;
                throw MqEventLog.LogError(MqException.Wrap(new Exception(strMessage)));
            }
        }

        /// <summary>
        /// Convenience overload: bundle size 0 means use the configured size, DateTime.MinValue
        /// means resume from integration.TimeStamp, -1 means ask the server for the count, and null
        /// settings leave integrity mode off.
        /// </summary>
        public List<string> GetMessages(MailMan mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            DateTime timestampOverride = DateTime.MinValue;
            IMqMailIntegritySettings integritySettings = null;
            return GetMessages(mailManager, integration, project, session, 0, ref timestampOverride, -1, ref integritySettings);
        }

        /// <summary>
        /// Returns the UIDLs of one bundle, in mailbox order and without duplicates. In integrity
        /// mode (non-null settings), every message in the range that was not recently seen is
        /// returned regardless of date. The ref timestamp and the settings' LastDateProcessed and
        /// LastUIDProcessed are then left pointing at the last message examined. Returns an empty
        /// list when the count is not positive or no start index is found.
        /// </summary>
        public List<string> GetMessages(MailMan mailManager, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session, int bundleSizeOverride, ref DateTime timestampOverrideFirstEmailToProcess, [Optional] [DefaultParameterValue(-1)] int totalEmailsNumberOverride, [Optional] [DefaultParameterValue(null)] ref IMqMailIntegritySettings objMailIntegritySettings)
		{
            List<string> emailUIDs = new List<string>();
            string strMessageList;
            string strBundleLog;
            bool blnLogDroppedMessages = default;
            string strBundleSize;
            int bundleSize;
            bool blnTimestampOverride = false;
            bool blnTotalEmailsNumberOverride = false;
			bool blnIntegrityMode = false;

			//If we have an object, means Integrity Mode is enabled
			if (objMailIntegritySettings != null) blnIntegrityMode = true;

			// Must be stored before FindFirstMessageToProcess runs, since that method fetches
			// headers only through this field.
			chilkatMailManager = mailManager;
			ConfigureMailManager(ref chilkatMailManager, integration, project, session);

			try
			{
				// Zero or a negative value means no override; a positive value skips CheckMail and
				// is taken as the mailbox size.
				if (totalEmailsNumberOverride <= 0)
				{
					totalMessageCount = GetTotalMessagesInMailbox(chilkatMailManager, integration);
				}
				else
				{
					totalMessageCount = totalEmailsNumberOverride;
					blnTotalEmailsNumberOverride = true;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				string strMessage = "Error connecting to server for integration: " + integration.Name + Environment.NewLine + Environment.NewLine + "Additional Information: " + Environment.NewLine + Environment.NewLine + chilkatMailManager.LastErrorText;
				throw MqEventLog.LogError(MqException.Wrap(new Exception(strMessage)));
			}

			MqUtilsNET.MqEventLog.LogInformation("MailMan reports that there are '" + totalMessageCount + "' messages available on the server for address '" + integration.EMailAddress + "'.", EventLogLevel.MINIMUM_REQUIRED, "GetMessages");

			// A -1 count is only logged; execution continues, and because the count is not
			// positive the method returns an empty list.
			if (totalMessageCount == -1)
			{
				MqUtilsNET.MqEventLog.LogError("Error connecting to server:\\r\\n" + chilkatMailManager.LastErrorText);
			}
			// Bundle size is the positive override if given, else the POP_Bundle_Size setting. An
			// empty, unparsable, zero or negative setting becomes POP_BUNDLE_SIZE_DEFAULT.
			if (bundleSizeOverride > 0)
			{
				bundleSize = bundleSizeOverride;
			}
			else
			{
				var cim = new ConfigurationItemManager();
				strBundleSize = cim.GetPropertyValue(ConfigurationItemManager.Property.POP_Bundle_Size, project);
				if (Strings.Len(strBundleSize) == 0)
				{
					bundleSize = basConstants.POP_BUNDLE_SIZE_DEFAULT;
				}
				else
				{
					try
					{
						bundleSize = Convert.ToInt32(strBundleSize);
					}
					catch (Exception ex2)
					{
						ProjectData.SetProjectError(ex2);
						bundleSize = basConstants.POP_BUNDLE_SIZE_DEFAULT;
						ProjectData.ClearProjectError();
					}
				}
				if (bundleSize <= 0)
				{
					bundleSize = basConstants.POP_BUNDLE_SIZE_DEFAULT;
				}
			}
			// DateTime.MinValue is the sentinel for no override, so the integration's stored
			// TimeStamp becomes the resume point. This must be set before
			// FindFirstMessageToProcess, which reads the field.
			if (DateTime.Compare(timestampOverrideFirstEmailToProcess, DateTime.MinValue) == 0)
			{
				lastProcessedMsgDate = integration.TimeStamp;
			}
			else
			{
				lastProcessedMsgDate = timestampOverrideFirstEmailToProcess;
				blnTimestampOverride = true;
			}
			if (totalMessageCount > 0)
			{
				// -1 means no starting message was found (search failure, exception, or nothing
				// new outside integrity mode), and the returned list stays empty.
				int index = FindFirstMessageToProcess(integration, blnIntegrityMode);
				if (index != -1)
				{
					// The range is inclusive: start index 10 with bundle size 5 gives end index
					// 14.
					int indexEnd = index + (bundleSize - 1);
					Email firstEmailInTheBundle;
					Email lastEmailInTheBundle;
					DateTime firstEmailInTheBundleTimestampUTC;
					DateTime lastEmailInTheBundleTimestampUTC;
                    int bundleSizeOriginal = bundleSize;
                    bool blnValidationCompleted = false;
                    bool blnEndOfMailbox = false;

                    //Begin - Validation Log
                    strBundleLog = "=== Bundle Validation Log ===" + Environment.NewLine;
					strBundleLog += "Current DateTime: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
					strBundleLog += "Current DateTime (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
					strBundleLog += "Last processed e-mail date (UTC): " + lastProcessedMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
					strBundleLog += "Total Message Count: " + Conversions.ToString(totalMessageCount) + Environment.NewLine;
					strBundleLog += "Integrity Mode Enabled: " + Convert.ToString(blnIntegrityMode) + Environment.NewLine;
					strBundleLog += "Original Start Index: " + index.ToString() + Environment.NewLine;
					strBundleLog += "Original End Index: " + indexEnd.ToString() + Environment.NewLine;
					strBundleLog += "Original Bundle Size: " + bundleSizeOriginal.ToString() + Environment.NewLine;
                    strBundleLog += "====================" + Environment.NewLine;
					strBundleLog += Environment.NewLine;

					// Widens the bundle until its first and last messages differ in received
					// timestamp. In integrity mode the next call resumes from the last message's
					// timestamp, and FindFirstMessageToProcess backs up to the earliest message
					// sharing it. A bundle with one uniform timestamp would therefore start the
					// next call at the same index. Example: start 10, size 5, end 14; if 10 and 14
					// match, size becomes 10 and end 19; with 17 messages the end clamps to 17 and
					// doubling stops.
					while (blnValidationCompleted == false)
					{
						//Base case - if we've ended up out of bounds the total message count
						if (indexEnd >= totalMessageCount)
						{
							strBundleLog += "Bundle range end index '" + indexEnd.ToString() + "' was beyond or equal to the total message count '" + Conversions.ToString(totalMessageCount) + "'. Using the total message count as the end index instead." + Environment.NewLine;
							indexEnd = totalMessageCount;
							blnEndOfMailbox = true;
							strBundleLog += "End of mailbox flag raised." + Environment.NewLine;
						}

						//Check the first and last emails in the bundle - get the received date.
						firstEmailInTheBundle = chilkatMailManager.GetHeaders(0, index, index).GetEmail(0);
						lastEmailInTheBundle = chilkatMailManager.GetHeaders(0, indexEnd, indexEnd).GetEmail(0);
						//Get the internaldate instead of the sent date
						if (!MqEMail.GetReceivedDateUTC(firstEmailInTheBundle, out firstEmailInTheBundleTimestampUTC))
						{
							firstEmailInTheBundleTimestampUTC = firstEmailInTheBundle.EmailDate;
						}
						if (!MqEMail.GetReceivedDateUTC(lastEmailInTheBundle, out lastEmailInTheBundleTimestampUTC))
						{
							lastEmailInTheBundleTimestampUTC = lastEmailInTheBundle.EmailDate;
						}

						//We're good, the bundle contains at least two different timestamps.
						if (DateTime.Compare(firstEmailInTheBundleTimestampUTC, lastEmailInTheBundleTimestampUTC) != 0)
						{
                            strBundleLog += "First and last e-mail in the bundle DO NOT have the same timestamp." + Environment.NewLine;
							strBundleLog += "First E-mail: " + firstEmailInTheBundleTimestampUTC.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
							strBundleLog += "Last E-mail: " + lastEmailInTheBundleTimestampUTC.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
							strBundleLog += "Current bundle size accepted." + Environment.NewLine;
                            blnValidationCompleted = true;
						}
						//Same timestamps in the new bundle!
						else if (DateTime.Compare(firstEmailInTheBundleTimestampUTC, lastEmailInTheBundleTimestampUTC) == 0)
						{
							//Log
							strBundleLog += "First and last e-mail in the bundle have the same timestamp." + Environment.NewLine;
							//Resize the bundle
							if (blnEndOfMailbox == false)
							{
								// Doubling reaches the end of a long run of equal timestamps in
								// few header fetches; indexEnd is recomputed from the unchanged
								// start index.
								bundleSize *= 2;
								indexEnd = index + (bundleSize - 1);
								strBundleLog += "Resizing bundle to '" + Conversions.ToString(bundleSize) + "'." + Environment.NewLine;
							}
							//Can't resize - we will be out of bounds. We know that there's no other messages.
							else
							{
								//Log
                                strBundleLog += "Can't resize the bundle - we're at the end of the mailbox. " + Environment.NewLine;
									blnValidationCompleted = true;
							}
						}

					}
                    //End While

                    strBundleLog += Environment.NewLine;
					strBundleLog += "====================" + Environment.NewLine;
					strBundleLog += "Revised Start Index: " + index.ToString() + Environment.NewLine;
					strBundleLog += "Revised End Index: " + indexEnd.ToString() + Environment.NewLine;
					strBundleLog += "Revised Bundle Size: " + bundleSize.ToString() + Environment.NewLine;
                    strBundleLog += Environment.NewLine + "Bundle validation completed." + Environment.NewLine;
                    MqUtilsNET.MqEventLog.LogInformation(strBundleLog, EventLogLevel.MINIMUM_REQUIRED);
                //End - Validation Log


				Email chilkatMessage;

				if (indexEnd >= index)
				{
					//Begin - Bundle Fetching Log
					strMessageList = "=== GetMessages Log ===" + Environment.NewLine;
					strMessageList += "MqPop version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + Environment.NewLine;
					strMessageList += "Current DateTime: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
					strMessageList += "Current DateTime (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
					strMessageList += "Last processed e-mail date (UTC): " + lastProcessedMsgDate.ToString("yyyy-MM-dd HH:mm:ss");
					if (blnTimestampOverride) strMessageList += " (override active)";
					strMessageList += Environment.NewLine;
					strMessageList += "Integration E-mail Address: " + integration.EMailAddress + Environment.NewLine;
					strMessageList += "Message Count: " + totalMessageCount.ToString();
					if (blnTotalEmailsNumberOverride) strMessageList += " (override active)";
					strMessageList += Environment.NewLine;
					strMessageList += "Range to process: " + index.ToString() + " to " + indexEnd.ToString() + Environment.NewLine;
					strMessageList += "Original Bundle size: " + bundleSizeOriginal.ToString() + Environment.NewLine;
					strMessageList += "Revised Bundle size: " + bundleSize.ToString() + Environment.NewLine;
					strMessageList += "Integrity Mode Enabled: " + Convert.ToString(blnIntegrityMode) + Environment.NewLine;
					strMessageList += Environment.NewLine;

					// Walks the inclusive range one header at a time, reusing index, so index ends
					// at indexEnd + 1.
					for (; index <= indexEnd; index++)
					{
                        bool blnRecordMessageId = false;
                        chilkatMessage = chilkatMailManager.GetHeaders(0, index, index).GetEmail(0);

						//If we can't get the received date, we're going to be forced to use the email date.
						DateTime CurrentEmailReceivedDateUTC;
						if (!MqEMail.GetReceivedDateUTC(chilkatMessage, out CurrentEmailReceivedDateUTC))
						{
							strMessageList += "Failed to get the received date from the message header. " + Environment.NewLine;
							strMessageList += "Instead, will use the message date, but it may not be same as the server.  " + Environment.NewLine;
							CurrentEmailReceivedDateUTC = chilkatMessage.EmailDate;
						}

						strMessageList += "Checking message '" + index.ToString() + "'" + Environment.NewLine;
						strMessageList += "Message Subject: " + chilkatMessage.Subject + Environment.NewLine;
						strMessageList += "Message Date: " + CurrentEmailReceivedDateUTC.ToString() + Environment.NewLine;
						strMessageList += "Message UIDL: " + chilkatMessage.Uidl + Environment.NewLine;
						strMessageList += "Message Sender: " + chilkatMessage.From + Environment.NewLine;

						// Recently seen messages are dropped in both modes; the check is given the
						// UIDL plus both the received date and the header date.
						if (integration.EmailHasBeenRecentlySeen(chilkatMessage.Uidl, CurrentEmailReceivedDateUTC, chilkatMessage.EmailDate))
						{
							strMessageList += "Dropping message - it has already been processed. UID has been recently seen." + Environment.NewLine;
							strMessageList += "Message Date: " + CurrentEmailReceivedDateUTC.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
							blnLogDroppedMessages = true;
						}
						else
						{
							strMessageList += "This message has not been recently integrated." + Environment.NewLine;
							// Outside integrity mode a message is kept only if its received date
							// is at or after integration.TimeStamp. This compares against the
							// integration's stored value, not lastProcessedMsgDate, so a timestamp
							// override does not change this filter.
							if (!blnIntegrityMode)
							{
								if (DateTime.Compare(CurrentEmailReceivedDateUTC, integration.TimeStamp) >= 0)
								{
									blnRecordMessageId = true;
								}
								else
								{
									blnRecordMessageId = false;
								}
							}
							else //If it's integrity mode though
							{
								blnRecordMessageId = true;
							}

							if (blnRecordMessageId == true)
							{
								// Keeps the list free of duplicates if the same UIDL appears more
								// than once in the range.
								if (!emailUIDs.Contains(chilkatMessage.Uidl))
								{
									strMessageList += "Added this message to the message collection." + Environment.NewLine;
									emailUIDs.Add(chilkatMessage.Uidl);
								}
								else
								{
									strMessageList += "Did NOT add this message to the message collection - it already existed." + Environment.NewLine;
								}
							}
						}

						//Override current integration settings, only if we're in integrity mode
						if (blnIntegrityMode)
						{
							// Runs for every message, dropped or kept, so after the loop the ref
							// timestamp and the settings describe the last message in the range.
							timestampOverrideFirstEmailToProcess = CurrentEmailReceivedDateUTC;
							objMailIntegritySettings.LastDateProcessed = CurrentEmailReceivedDateUTC;
							objMailIntegritySettings.LastUIDProcessed = chilkatMessage.Uidl;
						}

						strMessageList += Environment.NewLine;
					}

                    MqUtilsNET.MqEventLog.LogInformation(strMessageList, EventLogLevel.MINIMUM_REQUIRED);
					//End - Bundle Fetching Log

                    if (blnLogDroppedMessages && !blnIntegrityMode)
					{
						// Only outside integrity mode does a dropped message add this summary
						// entry.
						MqUtilsNET.MqEventLog.LogInformation("At least one message was dropped (not integrated) - check the previous logs for details.", EventLogLevel.MINIMUM_REQUIRED);
					}
				}
				}

            }

            // Empty when the count was not positive, no start index was found, or every message in
            // the range was filtered out.
            return emailUIDs;
		}

		/// <summary>
		/// Returns the 1-based index of the first message whose received date is not older than
		/// lastProcessedMsgDate, backed up to the earliest message in a run with exactly that date.
		/// Returns -1 when nothing qualifies or an exception occurs. It reads chilkatMailManager,
		/// totalMessageCount and lastProcessedMsgDate, so GetMessages must set them first. In
		/// integrity mode an overshoot returns the last message instead of -1.
		/// </summary>
		private int FindFirstMessageToProcess(IMqMailIntegration integration, bool blnIntegrityMode = false)
		{
			const string METHOD_NAME = "FindFirstMessageToProcess";
			EmailBundle chilkatBundle;
			Email chilkatMessage;
			int lowerEnd = 1;
			int upperEnd = totalMessageCount;
			// The first probe is near the middle: 10 messages give floor(9 / 2) = 4. For 1 or 2
			// messages this is 0, and the next step raises it to 1.
			int index = Convert.ToInt32(Math.Floor(Convert.ToDecimal((upperEnd - lowerEnd) / 2d)));
			int count = 0;

			if (index == 0)
			{
				index = 1;
			}
			DateTime firstMsgDate = default;
			string strLog = "";
			int iReturn;
			try
			{
				// start log
				strLog = "=== FindFirstMessageToProcess Log ===" + Environment.NewLine;
				strLog += "Current DateTime: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
				strLog += "Current DateTime (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
				strLog += "Last processed e-mail date (UTC): " + lastProcessedMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
				strLog += "Integration E-mail Address: " + integration.EMailAddress + Environment.NewLine;
				strLog += "Message Count: " + totalMessageCount.ToString() + Environment.NewLine;
				strLog += "Integrity Mode Enabled: " + Convert.ToString(blnIntegrityMode) + Environment.NewLine;
				strLog += "MqPop version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + Environment.NewLine;
				strLog += Environment.NewLine;
				if ((chilkatMailManager != null))
				{
					// Binary search: a message older than the resume timestamp moves lowerEnd past
					// it, a newer one moves upperEnd below it, and an exact match stops the search
					// at that index.
					while (true)
					{
						chilkatBundle = chilkatMailManager.GetHeaders(0, index, index);
						if (chilkatBundle != null)
						{
							chilkatMessage = chilkatBundle.GetEmail(0);
							strLog += "Checking message '" + index.ToString() + "'" + Environment.NewLine;
							if (chilkatMessage != null)
							{
                                //Get the internaldate instead of the sent date
                                if (!MqEMail.GetReceivedDateUTC(chilkatMessage, out firstMsgDate))
                                {
                                    strLog += "Failed to get the received date from the message header. Instead, will use the message date, but it may not be same as the server. " + Environment.NewLine + Environment.NewLine;
                                    firstMsgDate = chilkatMessage.EmailDate;
                                }

                                strLog += "Message Subject: " + chilkatMessage.Subject + Environment.NewLine;
								strLog += "Message UIDL: " + chilkatMessage.Uidl + Environment.NewLine;
								strLog += "Message Date: " + firstMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
								strLog += "Message Sender: " + chilkatMessage.From + Environment.NewLine;

								if (DateTime.Compare(firstMsgDate, lastProcessedMsgDate) < 0)
								{
									strLog += "This message has already been processed." + Environment.NewLine;
									strLog += "Looking for newer message." + Environment.NewLine;
									strLog += "Message Date '" + firstMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + "' was older than the integration timestamp '" + lastProcessedMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + "'" + Environment.NewLine;
									// A null bundle or null message, handled further down, is
									// treated like an older message, so the search moves to higher
									// indices.
									lowerEnd = index + 1;
								}
								else if (DateTime.Compare(firstMsgDate, lastProcessedMsgDate) > 0)
								{
									strLog += "This message has not been processed." + Environment.NewLine;
									strLog += "Looking for older message." + Environment.NewLine;
									strLog += "Message Date '" + firstMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + "' was newer than the integration timestamp '" + lastProcessedMsgDate.ToString("yyyy-MM-dd HH:mm:ss") + "'" + Environment.NewLine;
									upperEnd = index - 1;
								}
								else if (!blnIntegrityMode && index >= totalMessageCount)
								{
									//We've reached the end of the mailbox.
									strLog += "We've reached the end of the mailbox - there is nothing beyond the timestamp e-mail." + Environment.NewLine;
									strLog += "There are no new messages on the server." + Environment.NewLine;
									index = -1;
									break;
								}
								else
								{
									//No need to log this message, it's a pass through.
									break;
								}
							}
							else
							{
								MqUtilsNET.MqEventLog.LogWarning("The mail integration tried to process the email with ID " + index.ToString() + " in integration with " + integration.EMailAddress + " but the email object was null. Continuing to the next email.");
								strLog += "The chilkatMail object that was received is null" + Environment.NewLine;
								lowerEnd = index + 1;
							}
						}
						else
						{
							MqUtilsNET.MqEventLog.LogWarning("FindFirstMessageToProcess - The chilkatBundle Is Nothing. Increasing count " + Conversions.ToString(index) + " by 1");
							lowerEnd = index + 1;
						}

						strLog += "Validating range and setting new target..." + Environment.NewLine;
						strLog += "Range(" + Conversions.ToString(lowerEnd) + "," + Conversions.ToString(upperEnd) + ") Target=" + Conversions.ToString(index) + Environment.NewLine;

						// Chooses the next probe. When the range is wider than 2, the probe is its
						// midpoint: range 5..10 gives floor(2.5 + 5) = 7. When the width is 1 or
						// 2, the probe is lowerEnd, stepping upward.
						if (lowerEnd < upperEnd)
						{
							if ((upperEnd - lowerEnd) > 2)
							{
								index = Convert.ToInt32(Math.Floor(Convert.ToDecimal(((upperEnd - lowerEnd) / 2d) + lowerEnd)));
							}
							else if (index != lowerEnd)
							{
								index = lowerEnd;
							}
						}
						else if (lowerEnd > upperEnd)
						{
							// The range is exhausted. If the last probed message is at or after
							// the timestamp, it is the answer. Otherwise the answer is the next
							// index: if the last probe at 6 was older, 7 is returned. That value
							// may exceed the count and is handled below.
							if (DateTime.Compare(firstMsgDate, lastProcessedMsgDate) >= 0)
							{
								break;
							}
							index = index + 1;
							break;
						}
						else if (lowerEnd == upperEnd)
						{
							// One candidate is left, and it is probed on the next pass.
							index = lowerEnd;
						}
						else if (upperEnd < 1)
						{
							//We've gone past the end of the bundle, but we know that all message are new.
							index = 1;
							strLog += "All messages on the server are to be processed." + Environment.NewLine;
							break;
						}
						else if (lowerEnd > totalMessageCount)
						{
							//We've gone past the end of the bundle
							index = -1;
							break;
						}

						strLog += "Range(" + Conversions.ToString(lowerEnd) + "," + Conversions.ToString(upperEnd) + ") After Validation. Target=" + Conversions.ToString(index) + Environment.NewLine;
						strLog += Environment.NewLine;
					}
				}
				else
				{
					MqUtilsNET.MqEventLog.LogWarning("FindFirstMessageToProcess - The chilkatMailManager Is Nothing");
					index = -1;
				}

				//Check for out-of-bound jumps
				if (index > totalMessageCount)
				{
					// Reached when every probed message was older: 20 messages all older leave
					// index 21. Outside integrity mode this means nothing is new (-1). In
					// integrity mode the last message is used, so a bundle can still be built.
					if (!blnIntegrityMode)
					{
						index = -1; //If the message index passed the total message count - we didn't find a new message.
					}
					else
					{
						index = totalMessageCount; //if we end up passing the total message count - we need to return the last e-mail (track back)
					}
				}

				strLog += Environment.NewLine;

				// Backs up from the found index while the preceding message has exactly the resume
				// timestamp, so messages sharing it are revisited from the earliest one. Stops at
				// index 1, at an older message, at a newer one (headers out of date order), or
				// when a header cannot be read. Skipped when index is 1 or -1.
				if (index > 1)
				{
					//Log that we went past the date
					strLog += "Found a message that matches the timestamp: " + index.ToString() + Environment.NewLine;
					strLog += "Will now check for any previous e-mails that match the same timestamp." + Environment.NewLine;
					//We want to continue and see if we can get anything earlier that also has the same timestamp.
					while (true)
					{
						// count is the preceding candidate; index moves to it only after its date
						// matches.
						count = index - 1;
						if (count <= 0)
						{
							//We're past the end of the bundle - break out.
							break;
						}

						chilkatBundle = chilkatMailManager.GetHeaders(0, count, count);
						chilkatMessage = chilkatBundle == null ? null : chilkatBundle.GetEmail(0);
						if (chilkatMessage != null)
						{
							strLog += "Checking e-mail '" + count.ToString() + "' with UID '" + chilkatMessage.Uidl + "'" + Environment.NewLine;

                            //Get the internaldate instead of the sent date
                            if (!MqEMail.GetReceivedDateUTC(chilkatMessage, out firstMsgDate))
                            {
                                strLog += "Failed to get the received date from the message header. Instead, will use the message date, but it may not be same as the server. " + Environment.NewLine + Environment.NewLine;
                                firstMsgDate = chilkatMessage.EmailDate;
                            }

                            if (DateTime.Compare(firstMsgDate, lastProcessedMsgDate) == 0)
							{
								if (count >= 1)
								{
									strLog += "E-mail also matches the timestamp. Will check the one before." + Environment.NewLine;
								}
								else
								{
									strLog += "E-mail also matches the timestamp. No previous e-mails are available." + Environment.NewLine;
								}
								index = count;
								continue;
							}
							else if (DateTime.Compare(firstMsgDate, lastProcessedMsgDate) < 0)
							{
								strLog += "E-mail's date is lower than the timestamp date." + Environment.NewLine;
								break;
							}
							else
							{
								//This should never really fire, but it's to protect from poor IMAP implementations.
								MqUtilsNET.MqEventLog.LogWarning("The e-mail headers provided by the mailman were out of order.", EventLogLevel.MINIMUM_REQUIRED);
								break;
							}
						}
						else
						{
							MqUtilsNET.MqEventLog.LogWarning("The mail integration tried to process the previous email with ID " + count.ToString() + " in integration with " + integration.EMailAddress + " but the email object was null. Continuing to the next email.");
							strLog += "The chilkatMail object that was received is null" + Environment.NewLine;
							break;
						}
					}
				}
				else
				{
					strLog += "No new e-mails were detected." + Environment.NewLine;
				}

				strLog += "First message that matches the timestamp: " + index.ToString() + Environment.NewLine;

				MqUtilsNET.MqEventLog.LogInformation(strLog, EventLogLevel.MINIMUM_REQUIRED, METHOD_NAME);
				// log end
				iReturn = index;
			}
			catch (Exception ex)
			{
				// On any exception the partial search log is written as a warning and -1 is
				// returned, which GetMessages treats as nothing to fetch.
				ProjectData.SetProjectError(ex);
				MqUtilsNET.MqEventLog.LogError(ex);
				MqUtilsNET.MqEventLog.LogWarning(strLog);
				iReturn = -1;
				ProjectData.ClearProjectError();
			}

			return iReturn;
		}

	}
}
