/*
 * Reads and writes anti-spam settings in the configuration database over OleDb: the spam digest
 * schedule and its recipient list, the keyword conditions for message bodies and subjects, and the
 * order and engine of filter plugins. Content conditions are kept in row 1 of [antispam] as two
 * parallel blobs per area: zero-terminated UTF-16 words and 32-bit operand codes.
 * SeperateWordsAndOperands and the two stream writers produce those blobs, and the blob reader,
 * the two list parsers and ParseOperandsWords rebuild condition strings from them. Each public
 * method opens its own connection from GetMEConfigConnString, and the setters call
 * _antispamConfiguration.WriteRefresh after writing.
 */
using MEC.Configuration.Base;
using ML.Remoting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Text;
using ContentSecurity.ML.MECS;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region IRemotingHelper Members

        #region Anti-Spam

        /// <summary>
        /// Sets the information about digest checking in database.
        /// </summary>
        /// <param name="spamDigestInfo">Is a <see cref="SpamDigestObj" />
        /// object that defines the settings for spam digest.</param>
        public void SetSpamDigestInfo(SpamDigestObj spamDigestInfo)
        {
            // Writes the digest schedule with a single UPDATE, then makes the stored recipient
            // rows match spamDigestInfo.RecepientList by key. It ends by calling WriteRefresh, but
            // only when every step succeeds.
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                // Open is outside the try, so a connection failure reaches the caller and no
                // refresh is sent.
                connection.Open();
                try
                {
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        // OleDb binds "?" placeholders by position, so the parameter names are
                        // only labels. What counts is the order of the Parameters.Add calls below,
                        // which must follow the column order in the SET list.
                        OleDbParameter enabledParameter = cmd.CreateParameter();
                        enabledParameter.DbType = DbType.Byte;
                        enabledParameter.ParameterName = "@IsSendAdminDigest";
                        enabledParameter.Value = GetIntDBValue(spamDigestInfo.IsSendAdminDigest);

                        OleDbParameter administratorFrequencyParameter = cmd.CreateParameter();
                        administratorFrequencyParameter.DbType = DbType.Byte;
                        administratorFrequencyParameter.ParameterName = "@FrequencyForAdmin";
                        administratorFrequencyParameter.Value = (int)spamDigestInfo.FrequencyForAdmin;

                        OleDbParameter administratorDayFrequencyParameter = cmd.CreateParameter();
                        administratorDayFrequencyParameter.DbType = DbType.Byte;
                        administratorDayFrequencyParameter.ParameterName = "@DayFrequencyForAdmin";
                        // The day column depends on the frequency: Daily stores 0, Weekly stores
                        // the weekday enum as an int, and Monthly stores MonthFrequencyForAdmin as
                        // given.
                        switch (spamDigestInfo.FrequencyForAdmin)
                        {
                            case SpamDigestFrequency.Daily:
                                administratorDayFrequencyParameter.Value = 0;
                                break;

                            case SpamDigestFrequency.Weekly:
                                administratorDayFrequencyParameter.Value = (int)spamDigestInfo.WeekFrequencyForAdmin;
                                break;

                            case SpamDigestFrequency.Monthly:
                                administratorDayFrequencyParameter.Value = spamDigestInfo.MonthFrequencyForAdmin;
                                break;
                        }

                        OleDbParameter administratorHourFrequencyParameter = cmd.CreateParameter();
                        administratorHourFrequencyParameter.DbType = DbType.Byte;
                        administratorHourFrequencyParameter.ParameterName = "@HourFrequencyForAdmin";
                        administratorHourFrequencyParameter.Value = spamDigestInfo.HourFrequencyForAdmin;

                        OleDbParameter administratorEmailParameter = cmd.CreateParameter();
                        administratorEmailParameter.DbType = DbType.Byte;
                        administratorEmailParameter.ParameterName = "@IsIncludeEmailAndSpamCountToAdmin";
                        administratorEmailParameter.Value = GetIntDBValue(spamDigestInfo.IsIncludeEmailAndSpamCountToAdmin);

                        OleDbParameter administratorPerFilterParameter = cmd.CreateParameter();
                        administratorPerFilterParameter.DbType = DbType.Byte;
                        administratorPerFilterParameter.ParameterName = "@IsIncludeSpamPerFilterToAdmin";
                        administratorPerFilterParameter.Value = GetIntDBValue(spamDigestInfo.IsIncludeSpamPerFilterToAdmin);

                        // These six fill [admin_enabled] through [admin_distribution] in that
                        // order.
                        cmd.Parameters.Add(enabledParameter);
                        cmd.Parameters.Add(administratorFrequencyParameter);
                        cmd.Parameters.Add(administratorDayFrequencyParameter);
                        cmd.Parameters.Add(administratorHourFrequencyParameter);
                        cmd.Parameters.Add(administratorEmailParameter);
                        cmd.Parameters.Add(administratorPerFilterParameter);

                        OleDbParameter isSendRecipientDigestEnabledParameter = cmd.CreateParameter();
                        isSendRecipientDigestEnabledParameter.DbType = DbType.Byte;
                        isSendRecipientDigestEnabledParameter.ParameterName = "@IsSendRecipientDigest";
                        isSendRecipientDigestEnabledParameter.Value = GetIntDBValue(spamDigestInfo.IsSendRecipientDigest);

                        OleDbParameter recepientFrequencyParameter = cmd.CreateParameter();
                        recepientFrequencyParameter.DbType = DbType.Byte;
                        recepientFrequencyParameter.ParameterName = "@FrequencyForRecipient";
                        recepientFrequencyParameter.Value = (int)spamDigestInfo.FrequencyForRecipient;

                        OleDbParameter recepientDayFrequencyParameter = cmd.CreateParameter();
                        recepientDayFrequencyParameter.DbType = DbType.Byte;
                        recepientDayFrequencyParameter.ParameterName = "@DayFrequencyForRecepient";
                        // The same day rule as for the administrator applies to the recipient
                        // schedule.
                        switch (spamDigestInfo.FrequencyForRecipient)
                        {
                            case SpamDigestFrequency.Daily:
                                recepientDayFrequencyParameter.Value = 0;
                                break;

                            case SpamDigestFrequency.Weekly:
                                recepientDayFrequencyParameter.Value = (int)spamDigestInfo.WeekFrequencyForRecipient;
                                break;

                            case SpamDigestFrequency.Monthly:
                                recepientDayFrequencyParameter.Value = spamDigestInfo.MonthFrequencyForRecipient;
                                break;
                        }

                        OleDbParameter recepientHourFrequencyParameter = cmd.CreateParameter();
                        recepientHourFrequencyParameter.DbType = DbType.Byte;
                        recepientHourFrequencyParameter.ParameterName = "@HourFrequencyForRecipient";
                        recepientHourFrequencyParameter.Value = spamDigestInfo.HourFrequencyForRecipient;

                        OleDbParameter recepientEmailParameter = cmd.CreateParameter();
                        recepientEmailParameter.DbType = DbType.Byte;
                        recepientEmailParameter.ParameterName = "@IsIncludeEmailAndSpamCountToRecipient";
                        recepientEmailParameter.Value = GetIntDBValue(spamDigestInfo.IsIncludeEmailAndSpamCountToRecipient);

                        OleDbParameter recepientPerFilterParameter = cmd.CreateParameter();
                        recepientPerFilterParameter.DbType = DbType.Byte;
                        recepientPerFilterParameter.ParameterName = "@IsIncludeSpamPerFilterToRecipient";
                        recepientPerFilterParameter.Value = GetIntDBValue(spamDigestInfo.IsIncludeSpamPerFilterToRecipient);

                        OleDbParameter recepientFreeBusyParameter = cmd.CreateParameter();
                        recepientFreeBusyParameter.DbType = DbType.Byte;
                        recepientFreeBusyParameter.ParameterName = "@IsIncludeBlockedSpamListToRecipient";
                        recepientFreeBusyParameter.Value = GetIntDBValue(spamDigestInfo.IsIncludeBlockedSpamListToRecipient);

                        OleDbParameter sendToListParameter = cmd.CreateParameter();
                        sendToListParameter.DbType = DbType.Byte;
                        sendToListParameter.ParameterName = "@SendToList";
                        sendToListParameter.Value = (int)spamDigestInfo.SendToList;

                        // These eight fill [recips_enabled] through [recips_reciplist] in order.
                        // [recips_list] gets IsIncludeBlockedSpamListToRecipient, and
                        // [recips_reciplist] gets SendToList.
                        cmd.Parameters.Add(isSendRecipientDigestEnabledParameter);
                        cmd.Parameters.Add(recepientFrequencyParameter);
                        cmd.Parameters.Add(recepientDayFrequencyParameter);
                        cmd.Parameters.Add(recepientHourFrequencyParameter);
                        cmd.Parameters.Add(recepientEmailParameter);
                        cmd.Parameters.Add(recepientPerFilterParameter);
                        cmd.Parameters.Add(recepientFreeBusyParameter);
                        cmd.Parameters.Add(sendToListParameter);

                        // There is no WHERE clause, so every row of [digest] receives these
                        // values.
                        cmd.CommandText = "UPDATE [digest] SET " +
                                "[admin_enabled] = ?, " +
                                "[admin_when] = ?, " +
                                "[admin_day] = ?, " +
                                "[admin_time] = ?, " +
                                "[admin_counts] = ?, " +
                                "[admin_distribution] = ?, " +
                                "[recips_enabled] = ?, " +
                                "[recips_when] = ?, " +
                                "[recips_day] = ?, " +
                                "[recips_time] = ?, " +
                                "[recips_counts] = ?, " +
                                "[recips_distribution] = ?, " +
                                "[recips_list] = ?, " +
                                "[recips_reciplist] = ?;";
                        cmd.ExecuteNonQuery();
                    }

                    // Reads the recipient list as it is currently stored, keyed by row id, so it
                    // can be compared with the requested list. Entries are matched by key only. An
                    // entry whose key is already stored keeps its stored email even if its Value
                    // changed.
                    var spamDigestInfoObj = GetSpamDigestInfo();
                    var recipientListInfo = spamDigestInfoObj.RecepientList;
                    // Remove deleted items from the recepients table
                    foreach (var dbEntry in recipientListInfo)
                    {
                        // True here means that no entry in the new list has this stored key. For
                        // example, with stored keys {1, 2, 3} and new keys {2, 4}, rows 1 and 3
                        // are deleted.
                        bool foundInNewObj = true;
                        foreach (var entry in spamDigestInfo.RecepientList)
                        {
                            if (dbEntry.Key == entry.Key)
                                foundInNewObj = false;
                        }
                        if (foundInNewObj)
                        {
                            using (OleDbCommand cmd = connection.CreateCommand())
                            {
                                // The key is placed directly into the SQL text rather than passed
                                // as a parameter.
                                cmd.CommandText = "DELETE FROM [digest_recipients] WHERE [id] = " + dbEntry.Key;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    // Add new recepients record
                    foreach (var entry in spamDigestInfo.RecepientList)
                    {
                        // True here means that the key is not stored yet. Continuing the example,
                        // only the entry with key 4 is inserted.
                        bool foundInDatabaseObj = true;
                        foreach (var dbEntry in recipientListInfo)
                        {
                            if (dbEntry.Key == entry.Key)
                                foundInDatabaseObj = false;
                        }
                        if (foundInDatabaseObj)
                        {
                            using (OleDbCommand cmd = connection.CreateCommand())
                            {
                                // Only the email is written. The entry's key is not stored, so the
                                // row id comes from the database side.
                                OleDbParameter emailParameter = cmd.CreateParameter();
                                emailParameter.DbType = DbType.String;
                                emailParameter.ParameterName = "@email";
                                emailParameter.Value = entry.Value;

                                cmd.CommandText = "INSERT INTO [digest_recipients] ([email]) VALUES(?);";
                                cmd.Parameters.Add(emailParameter);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // now notify NetworkLayer service to reload.
                    _antispamConfiguration.WriteRefresh();
                }
                catch (Exception exception)
                {
                    // Failures after Open are traced and swallowed. Because WriteRefresh sits
                    // inside the try, nothing is refreshed after a failure, and updates already
                    // executed stay in place.
                    Trace.WriteLine("Error: SetSpamDigestInfo - " + exception, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        #region Content Checking

        /// <summary>
        /// Gets the information about content checking in database.
        /// </summary>
        /// <returns>Returns a <see cref="SpamContentCheckingObj" /> object that exposes the settings
        /// contained in database for content checking. Returns null (<i>Nothing</i> in Visual Basic) if
        /// no settings could be retrieved.</returns>
        public SpamContentCheckingObj GetSpamContentCheckingInfo()
        {
            // Builds the content-checking settings from the [antispam] table: four flags, the body
            // and subject conditions decoded from blobs, and the "antispam1" actions. It returns
            // null after any failure.
            SpamContentCheckingObj returnSCC = new SpamContentCheckingObj();

            // The outer catch handles failures in GetMEConfigConnString or in creating the
            // connection. The inner catch handles everything after that point.
            try
            {
                string connString = GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        connection.Open();

                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // The flags come from the first row this query returns, with no
                            // filter. The word and operand blobs are read separately from the row
                            // whose id is 1.
                            cmd.CommandText = "SELECT [body], [subject], [subjectoperand], [bodyoperand], [chkbody], [chksubject], [chkrunonwords], [chkemail] FROM [antispam]";
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    returnSCC.IsBlockBody = GetBooleanDBValue(Convert.ToInt32(reader["chkbody"]));
                                    returnSCC.IsBlockSubject = GetBooleanDBValue(Convert.ToInt32(reader["chksubject"]));
                                    returnSCC.IsMatchWholeWords = GetBooleanDBValue(Convert.ToInt32(reader["chkrunonwords"]));
                                    returnSCC.IsScanSendersDisplayNames = GetBooleanDBValue(Convert.ToInt32(reader["chkemail"]));

                                    // Words and operands must pair one-to-one, because the operand
                                    // at index i decides how the word at index i joins a
                                    // condition.
                                    IList<string> bodyList = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "body"));
                                    IList<uint> bodyOperandList = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "bodyoperand"));
                                    if (bodyList.Count != bodyOperandList.Count)
                                    {
                                        Trace.WriteLine(string.Format("Error: Number of body words in database does not match the number of operations - words={0}, operands={1}", bodyList.Count, bodyOperandList.Count), logCategory);
                                        // On a count mismatch, BodyItems is left empty. Clearing
                                        // only empties the local lists.
                                        bodyList.Clear();
                                        bodyOperandList.Clear();
                                    }
                                    else
                                    {
                                        SpamContentCheckingParseBody(bodyOperandList, bodyList, returnSCC);
                                    }

                                    IList<string> subjectList = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "subject"));
                                    IList<uint> subjectOperandList = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "subjectoperand"));
                                    if (subjectList.Count != subjectOperandList.Count)
                                    {
                                        Trace.WriteLine(string.Format("Error: Number of subject words in database does not match the number of operations - words={0}, operands={1}", subjectList.Count, subjectOperandList.Count), logCategory);
                                        subjectList.Clear();
                                        subjectOperandList.Clear();
                                    }
                                    else
                                    {
                                        SpamContentCheckingParseSubject(subjectOperandList, subjectList, returnSCC);
                                    }
                                }
                            }
                        }

                        // Actions are loaded even when the [antispam] query returned no row; in
                        // that case the flags keep their defaults.
                        returnSCC.Actions = GetActions("antispam1", connection);

                        return returnSCC;
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: GetSpamContentCheckingInfo() - " + exception, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: GetSpamContentCheckingInfo() - " + exception, logCategory);
            }
            // Reached only after an exception has been traced by either catch.
            return null;
        }

        /// <summary>
        /// Appends the decoded body conditions to spamContentChecking.BodyItems.
        /// </summary>
        private void SpamContentCheckingParseBody(IList<uint> bodyOperandList, IList<string> bodyList, SpamContentCheckingObj spamContentChecking)
        {
            ParseOperandsWords(bodyOperandList, bodyList, spamContentChecking.BodyItems);
        }

        /// <summary>
        /// Appends the decoded subject conditions to spamContentChecking.SubjectItems.
        /// </summary>
        private void SpamContentCheckingParseSubject(IList<uint> subjectOperandList, IList<string> subjectList, SpamContentCheckingObj spamContentChecking)
        {
            ParseOperandsWords(subjectOperandList, subjectList, spamContentChecking.SubjectItems);
        }

        /// <summary>
        /// Rebuilds condition strings from parallel operand and word lists and appends them to
        /// conditions. Each operand is tested against ranges of the Operand constants, so a value
        /// offset by a small index still falls in its range. A word whose operand is in [Operand20,
        /// Operand40) opens a group. Words inside a group are prefixed with their connector until a
        /// closing-range operand ends the group. For example, words "cheap" and "pills", with
        /// operands in the group-start range and the closing-AND range, produce the single
        /// condition "cheap AND pills".
        /// </summary>
        private void ParseOperandsWords(IList<uint> operandList, IList<string> wordList, IList<SpamContentCheckingConditionObj> conditions)
        {
            bool isInGroup = false;
            string conditionString = string.Empty;

            for (int i = 0; i < operandList.Count; i++)
            {
                // Indexing wordList by operandList's count assumes that the lists have equal
                // length, which every caller checks first.
                string v = wordList[i];
                uint o = operandList[i];

                // A group-start word is added bare, because it has no left neighbour to join.
                if (o < Operand40 && o >= Operand20)
                    isInGroup = true;
                else
                {
                    // These four connector ranges only take effect while a group is open. A word
                    // read outside any group gets no prefix from them.
                    if (o >= Operand1 && o < Operand2 && isInGroup)
                        v = " AND " + v;
                    if (o >= 0 && o < Operand1 && isInGroup)
                        v = " OR " + v;
                    if (o >= Operand40 && o < Operand41 && isInGroup)
                        v = " OR NOT " + v;
                    if (o >= Operand41 && o < Operand50 && isInGroup)
                        v = " AND NOT " + v;

                    // These ranges mark the last word of a group. They add the connector and close
                    // the group, which causes the condition to be emitted below.
                    if (o >= Operand11 && o < Operand12)
                    {
                        v = " AND " + v; isInGroup = false;
                    }
                    if (o >= Operand10 && o < Operand11)
                    {
                        v = " OR " + v; isInGroup = false;
                    }
                    if (o >= Operand50 && o < Operand51)
                    {
                        v = " OR NOT " + v; isInGroup = false;
                    }
                    if (o >= Operand51)
                    {
                        v = " AND NOT " + v; isInGroup = false;
                    }
                }

                conditionString += v;

                // When no group is open, whatever has been collected is emitted. A word read
                // outside a group whose operand does not open one therefore becomes a condition by
                // itself.
                if (!isInGroup)
                {
                    // End of operand, add the collected condition
                    conditions.Add(new SpamContentCheckingConditionObj(false, conditionString));
                    conditionString = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the spam content conditions.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <returns>The conditions stored for the category.</returns>
        public List<SpamContentCheckingConditionObj> GetSpamContentConditions(string category)
        {
            // Decodes only one area: a category equal to "body" in any letter case selects the
            // body blobs, and any other value selects the subject blobs. A null category throws at
            // ToLowerInvariant. Unlike GetSpamContentCheckingInfo, this method has no try/catch,
            // so database errors reach the caller.
            var spamContentCheckingConditions = new List<SpamContentCheckingConditionObj>();

            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                connection.Open();

                if (category.ToLowerInvariant() == "body")
                {
                    IList<string> bodyList = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "body"));
                    IList<uint> bodyOperandList = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "bodyoperand"));
                    // On a count mismatch, the returned list is empty.
                    if (bodyList.Count != bodyOperandList.Count)
                    {
                        Trace.WriteLine(string.Format("Error: Number of body words in database does not match the number of operations - words={0}, operands={1}", bodyList.Count, bodyOperandList.Count), logCategory);
                        bodyList.Clear();
                        bodyOperandList.Clear();
                    }
                    else
                    {
                        GetSpamContentConditionsParseBody(bodyOperandList, bodyList, spamContentCheckingConditions);
                    }
                }
                else
                {
                    IList<string> subjectList = ParseStringListFromStream(GetStreamForAntispamFieldBlog(connection, "subject"));
                    IList<uint> subjectOperandList = ParseUintListFromStream(GetStreamForAntispamFieldBlog(connection, "subjectoperand"));
                    if (subjectList.Count != subjectOperandList.Count)
                    {
                        Trace.WriteLine(string.Format("Error: Number of subject words in database does not match the number of operations - words={0}, operands={1}", subjectList.Count, subjectOperandList.Count), logCategory);
                        subjectList.Clear();
                        subjectOperandList.Clear();
                    }
                    else
                    {
                        GetSpamContentConditionsParseSubject(subjectOperandList, subjectList, spamContentCheckingConditions);
                    }
                }
                connection.Close();
            }

            return spamContentCheckingConditions;
        }

        /// <summary>
        /// Appends the decoded body conditions to the caller's list.
        /// </summary>
        private void GetSpamContentConditionsParseBody(IList<uint> bodyOperandList, IList<string> bodyList, List<SpamContentCheckingConditionObj> conditions)
        {
            ParseOperandsWords(bodyOperandList, bodyList, conditions);
        }

        /// <summary>
        /// Appends the decoded subject conditions to the caller's list.
        /// </summary>
        private void GetSpamContentConditionsParseSubject(IList<uint> subjectOperandList, IList<string> subjectList, List<SpamContentCheckingConditionObj> conditions)
        {
            ParseOperandsWords(subjectOperandList, subjectList, conditions);
        }

        /// <summary>
        /// Reads one binary column from the [antispam] row with id 1 into a MemoryStream. It
        /// returns null if there is no such row or if the column is DBNull, and the parsers turn
        /// null into an empty list.
        /// </summary>
        private Stream GetStreamForAntispamFieldBlog(OleDbConnection connection, string fieldname)
        {
            using (OleDbCommand cmd = connection.CreateCommand())
            {
                // The field name is formatted into the SQL text, so it must be a column name;
                // every caller passes a fixed literal.
                cmd.CommandText = string.Format("SELECT [{0}] FROM [antispam] WHERE [id]=1", fieldname);

                // SequentialAccess makes the reader stream the column, and GetBytes then reads it
                // in chunks.
                using (OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    if (reader == null)
                        return null;
                    if (!reader.Read())
                        return null;
                    if (reader.IsDBNull(0))
                        return null;

                    // Calling GetBytes with a null buffer returns the total length of the field.
                    // That length sizes the stream and drives the loop.
                    long remaining = reader.GetBytes(0, 0, null, 0, 0);
                    byte[] buffer = new byte[1024];
                    Stream returnStream = new MemoryStream((int)remaining);

                    while (remaining > 0)
                    {
                        // The stream's current length serves as the field offset, because each
                        // written chunk advances it. For example, a 2500-byte field is read as
                        // chunks of 1024, 1024 and 452 bytes.
                        long read = reader.GetBytes(0, returnStream.Length, buffer, 0, buffer.Length);
                        remaining -= read;
                        returnStream.Write(buffer, 0, (int)read);
                    }

                    // The stream is returned positioned at its end, so readers must reset Position
                    // before reading.
                    return returnStream;
                }
            }
        }

        /// <summary>
        /// Decodes consecutive 4-byte little-endian unsigned integers. For example, bytes 01 02 00
        /// 00 give 513. A null stream yields an empty list.
        /// </summary>
        private List<uint> ParseUintListFromStream(Stream stream)
        {
            List<uint> returnList = new List<uint>();

            if (stream != null)
            {
                stream.Position = 0;
                while (stream.Position < stream.Length)
                {
                    int data;
                    uint value = 0;

                    // If fewer than four bytes remain, the loop stops and the partial value is
                    // dropped.
                    if ((data = stream.ReadByte()) <= -1)
                        break;
                    value |= (uint)data;

                    if ((data = stream.ReadByte()) <= -1)
                        break;
                    value |= (uint)(data << 8);

                    if ((data = stream.ReadByte()) <= -1)
                        break;
                    value |= (uint)(data << 16);

                    if ((data = stream.ReadByte()) <= -1)
                        break;
                    value |= (uint)(data << 24);

                    returnList.Add(value);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Decodes UTF-16 little-endian words, each ended by two zero bytes, and lowercases each
        /// word with the current culture. A final word that lacks the terminator is not added.
        /// </summary>
        private List<string> ParseStringListFromStream(Stream stream)
        {
            List<string> returnList = new List<string>();

            if (stream != null)
            {
                stream.Position = 0;
                StringBuilder word = new StringBuilder(50);
                byte[] character = new byte[2];

                while (stream.Position < stream.Length)
                {
                    // Every character takes exactly two bytes. For example, bytes 68 00 69 00 00
                    // 00 give "hi".
                    character[0] = (byte)stream.ReadByte();
                    character[1] = (byte)stream.ReadByte();

                    // A zero character ends the current word. Two terminators in a row add an
                    // empty string.
                    if (character[0] == 0 && character[1] == 0)
                    {
                        returnList.Add(word.ToString().ToLower());
                        word.Length = 0;
                    }
                    else
                    {
                        word.Append(Encoding.Unicode.GetChars(character, 0, 2));
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Sets the information about content checking in database.
        /// </summary>
        /// <param name="sccInfo">Is a <see cref="SpamContentCheckingObj" />
        /// object that defines the settings for content checking.</param>
        public void SetSpamContentCheckingInfo(SpamContentCheckingObj sccInfo)
        {
            // Saves the four content flags, then replaces the body and subject word and operand
            // blobs, then saves the actions. The four writes run in that order on one connection.
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                // Open is outside the try, so a connection failure escapes before any write is
                // made and before WriteRefresh runs.
                connection.Open();

                try
                {
                    using (OleDbCommand cmd = connection.CreateCommand())
                    {
                        OleDbParameter bodyParameter = cmd.CreateParameter();
                        bodyParameter.DbType = DbType.Int32;
                        bodyParameter.ParameterName = "@chkbody";
                        bodyParameter.Value = GetIntDBValue(sccInfo.IsBlockBody);

                        OleDbParameter subjectParameter = cmd.CreateParameter();
                        subjectParameter.DbType = DbType.Int32;
                        subjectParameter.ParameterName = "@chksubject";
                        subjectParameter.Value = GetIntDBValue(sccInfo.IsBlockSubject);

                        OleDbParameter runOnWordsParameter = cmd.CreateParameter();
                        runOnWordsParameter.DbType = DbType.Int32;
                        runOnWordsParameter.ParameterName = "@chkrunonwords";
                        runOnWordsParameter.Value = GetIntDBValue(sccInfo.IsMatchWholeWords);

                        OleDbParameter emailParameter = cmd.CreateParameter();
                        emailParameter.DbType = DbType.Int32;
                        emailParameter.ParameterName = "@chkemail";
                        emailParameter.Value = GetIntDBValue(sccInfo.IsScanSendersDisplayNames);

                        // There is no WHERE clause, so every [antispam] row gets the flags. The
                        // parameters below are added in the same order as the placeholders.
                        cmd.CommandText = "UPDATE [antispam] SET [chkbody] = ?, [chksubject] = ?, [chkrunonwords] = ?, [chkemail] = ?";

                        cmd.Parameters.Add(bodyParameter);
                        cmd.Parameters.Add(subjectParameter);
                        cmd.Parameters.Add(runOnWordsParameter);
                        cmd.Parameters.Add(emailParameter);
                        cmd.ExecuteNonQuery();
                    }

                    List<string> bodyList = new List<string>();
                    List<uint> bodyOperandList = new List<uint>();
                    List<string> subjectList = new List<string>();
                    List<uint> subjectOperandList = new List<uint>();
                    // This call rewrites the Condition of each item in sccInfo, removing quotes,
                    // so the caller's object changes.
                    SeperateWordsAndOperands(sccInfo.BodyItems, ref bodyList, ref bodyOperandList);
                    SeperateWordsAndOperands(sccInfo.SubjectItems, ref subjectList, ref subjectOperandList);
                    // Each blob is its own UPDATE. If one fails, the catch skips the rest, and
                    // earlier writes stay in place.
                    SetStreamForAntispamFieldBlog(connection, "body", ParseStreamFromStreamStringList(bodyList));
                    SetStreamForAntispamFieldBlog(connection, "subject", ParseStreamFromStreamStringList(subjectList));
                    SetStreamForAntispamFieldBlog(connection, "subjectoperand", ParseStreamFromStreamStringUint(subjectOperandList));
                    SetStreamForAntispamFieldBlog(connection, "bodyoperand", ParseStreamFromStreamStringUint(bodyOperandList));
                    SaveActions(sccInfo.Actions, "antispam1", connection, false, null);
                }
                catch (Exception exception)
                {
                    // The failure is traced and swallowed. WriteRefresh sits after the using
                    // block, so it still runs after such a failure.
                    Trace.WriteLine("Error: SetSpamContentCheckingInfo - " + exception, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }

            // now notify NetworkLayer service to reload.
            _antispamConfiguration.WriteRefresh();
        }

        /// <summary>
        /// Overwrites one binary column of the [antispam] row with id 1 with the stream's bytes. If
        /// that row is missing, nothing is stored.
        /// </summary>
        private void SetStreamForAntispamFieldBlog(OleDbConnection connection, string fieldname, MemoryStream stream)
        {
            stream.Position = 0;
            // ToArray copies the whole buffer no matter where Position is.
            byte[] bytes = stream.ToArray();

            using (OleDbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = string.Format("UPDATE [antispam] SET [{0}] = ? WHERE [id]=1", fieldname);

                OleDbParameter parameter = cmd.CreateParameter();
                parameter.DbType = DbType.Binary;
                parameter.ParameterName = "@param";
                parameter.Value = bytes;

                cmd.Parameters.Add(parameter);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes each value as 4 bytes using BitConverter, which follows the machine's byte order.
        /// On little-endian machines this matches ParseUintListFromStream.
        /// </summary>
        private MemoryStream ParseStreamFromStreamStringUint(List<uint> list)
        {
            MemoryStream returnMS = new MemoryStream();

            foreach (uint entry in list)
            {
                byte[] dataWord = BitConverter.GetBytes(entry);
                returnMS.Write(dataWord, 0, dataWord.Length);
            }
            
            return returnMS;
        }

        /// <summary>
        /// Writes each word as UTF-16 little-endian followed by two zero bytes, which is the layout
        /// ParseStringListFromStream expects. Words are not lowercased here, but they come back
        /// lowercased when read.
        /// </summary>
        private MemoryStream ParseStreamFromStreamStringList(List<string> list)
        {
            MemoryStream returnMS = new MemoryStream();

            foreach (string entry in list)
            {
                byte[] dataWord = Encoding.Unicode.GetBytes(entry);
                returnMS.Write(dataWord, 0, dataWord.Length);
                returnMS.WriteByte(0);
                returnMS.WriteByte(0);
            }

            return returnMS;
        }

        /// <summary>
        /// Flattens conditions into parallel word and operand lists for storage. A condition
        /// without an operator becomes one word whose operand is the running index. A compound
        /// condition becomes one word per part: the first part gets Operand20, later parts get the
        /// code for the connector before them, and the last part also gets Operand10 added. The
        /// running index op is added to every operand, and it counts across all conditions.
        /// </summary>
        private void SeperateWordsAndOperands(List<SpamContentCheckingConditionObj> conditions, ref List<string> words, ref List<uint> operands)
        {
            uint op = 0;
            for (int i = 0; i < conditions.Count; i++)
            {
                // Each Condition must be non-empty, because the first-character check below fails
                // on an empty string.
                string condition = conditions[i].Condition;

                // Some strings are enclosed in quotes...remove these.
                if (condition[0] == '"')
                    condition = condition.Remove(0, 1);
                // After the outer quotes are removed, quotes next to operators are dropped as
                // well. For example, "a" AND "b" becomes a AND b.
                if (condition[condition.Length - 1] == '"')
                    condition = condition.Remove(condition.Length - 1, 1);

                // Remove the quotes around the operators
                condition = condition.Replace("\" AND ", " AND ").Replace(" AND \"", " AND ").Replace(" AND NOT \"", " AND NOT ").Replace("\" OR ", " OR ").Replace(" OR \"", " OR ").Replace(" OR NOT \"", " OR NOT ");
                // The cleaned string is written back into the caller's condition object.
                conditions[i].Condition = condition;

                // A condition with no operator is stored as a single word.
                if (conditions[i].Condition.IndexOf(" AND ") == -1 && conditions[i].Condition.IndexOf(" OR ") == -1 && conditions[i].Condition.IndexOf(" AND NOT ") == -1 && conditions[i].Condition.IndexOf(" OR NOT ") == -1)
                {
                    if (conditions[i].Condition.StartsWith("\"") && conditions[i].Condition.EndsWith("\""))
                    {
                        // The second Remove uses the length before the first removal, minus 2,
                        // which is the index of the closing quote once the opening one is gone.
                        conditions[i].Condition = conditions[i].Condition.Remove(0, 1).Remove(conditions[i].Condition.Length - 2, 1);
                    }
                    else if (conditions[i].Condition.StartsWith("&quot;") && conditions[i].Condition.EndsWith("&quot;"))
                    {
                        // Six characters is the length of "&quot;", stripped here from both ends.
                        conditions[i].Condition = conditions[i].Condition.Remove(0, 6);
                        conditions[i].Condition = conditions[i].Condition.Remove(conditions[i].Condition.Length - 6, 6);
                    }

                    words.Add(conditions[i].Condition);
                    // With no operator bits, the operand is just the running index.
                    operands.Add(op);
                    op += 1;
                    continue;
                }

                // " AND NOT " and " OR NOT " must be replaced before " AND " and " OR ". Otherwise
                // they would be split into a plain connector and a word that starts with "NOT ".
                string conditionString = conditions[i].Condition.Replace(" AND NOT ", "\x04").Replace(" OR NOT ", "\x05").Replace(" OR ", "\x03").Replace(" AND ", "\x02");
                // For example, "cheap AND pills OR NOT free" becomes "cheap\x02pills\x05free" and
                // splits into cheap, pills and free.
                string[] conditionArray = conditionString.Split('\x02', '\x03', '\x04', '\x05');

                for (int j = 0; j < conditionArray.Length; j++)
                {
                    uint operatorCode = 0;
                    if (j == 0)
                    {
                        // The first part always starts a group.
                        operatorCode = Operand20;
                    }
                    else
                    {
                        // conditionString has been trimmed through the previous word, so its first
                        // character is the separator in front of this part. In the example, pills
                        // sees \x02 and gets Operand1, and free sees \x05 and gets Operand40.
                        switch (conditionString.Substring(0, 1))
                        {
                            case "\x02":
                                operatorCode = Operand1;
                                break;

                            // OR keeps operatorCode at 0, so its operand is the running index
                            // alone.
                            case "\x03":
                                break;

                            case "\x04":
                                operatorCode = Operand41;
                                break;

                            case "\x05":
                                operatorCode = Operand40;
                                break;

                            default:
                                break;
                        }
                    }

                    // The last part gets Operand10 added, which closes the group. In the example,
                    // free is stored as Operand40 + Operand10 + op.
                    if (j == (conditionArray.Length - 1))
                    {
                        operatorCode += Operand10;
                    }

                    string originalWord = conditionArray[j];
                    if (conditionArray[j].StartsWith("\"") && conditionArray[j].EndsWith("\""))
                    {
                        // Removes one surrounding double quote from the part, using the same index
                        // rule as for single words.
                        conditionArray[j] = conditionArray[j].Remove(0, 1).Remove(conditionArray[j].Length - 2, 1);
                    }
                    else if (conditionArray[j].StartsWith("&quot;") && conditionArray[j].EndsWith("&quot;"))
                    {
                        conditionArray[j] = conditionArray[j].Remove(0, 6);
                        conditionArray[j] = conditionArray[j].Remove(conditionArray[j].Length - 6, 6);
                    }

                    words.Add(conditionArray[j]);
                    // The running index is added to every part's code, so every stored operand in
                    // a call differs from the others.
                    operands.Add(operatorCode + op);
                    op += 1;
                    // Cuts the string through the first occurrence of this part's original text,
                    // so the next part's separator comes first.
                    conditionString = conditionString.Remove(0, conditionString.IndexOf(originalWord) + originalWord.Length);
                }

            }
        }

        #endregion

        #region Attachments

        #endregion

        #region Filtering Priority Settings

        /// <summary>
        /// Gets the information about filters in database.
        /// </summary>
        /// <returns>Returns a <see cref="FilterPriorityObj" /> object that exposes the settings
        /// contained in database for each individual filters and their execution order. Returns null (<i>Nothing</i> in Visual Basic) if
        /// no settings could be retrieved.</returns>
        public FilterPriorityObj GetFilterPriorityInfo()
        {
            // Builds one FilterObj per [ase_plugins] row and returns null after any failure.
            FilterPriorityObj returnFP = new FilterPriorityObj();

            try
            {
                string connString = GetMEConfigConnString();

                using (OleDbConnection connection = new OleDbConnection(connString))
                {
                    try
                    {
                        connection.Open();

                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            // There is no ORDER BY, so Filters keeps the order in which the query
                            // returns rows.
                            cmd.CommandText = "SELECT [pluginid], [pluginindex], [plugindisplayname], [engineid], [supportedengines] FROM [ase_plugins]";
                            using (OleDbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // The stored index is zero-based and Priority is one-based: a
                                    // stored index of 0 becomes priority 1. IsMultipleFilterLevels
                                    // is true only for the exact text "1;5".
                                    FilterObj fo = new FilterObj
                                    {
                                        Id = Convert.ToInt32(reader["pluginid"]), 
                                        Priority = Convert.ToInt32(reader["pluginindex"])+1, 
                                        Name = Convert.ToString(reader["plugindisplayname"]),
                                        IsMultipleFilterLevels = Convert.ToString(reader["supportedengines"]) == "1;5"
                                    };
                                    // Engine id 1 maps to Imapt2 and 5 maps to Lib. Any other id
                                    // leaves FilterLevel at its default.
                                    switch (Convert.ToInt32(reader["engineid"]))
                                    {
                                        case 1:
                                            fo.FilterLevel = FilterLevelType.Imapt2;
                                            break;
                                        case 5:
                                            fo.FilterLevel = FilterLevelType.Lib;
                                            break;
                                    }
                                    returnFP.Filters.Add(fo);
                                }
                            }
                        }

                        // Reached after the reader is closed. The finally block then closes the
                        // connection.
                        return returnFP;
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine("Error: GetFilterPriorityInfo() - " + exception, logCategory);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Error: GetFilterPriorityInfo() - " + exception, logCategory);
            }
            return null;
        }

        /// <summary>
        /// Sets the information about filters in database.
        /// </summary>
        /// <param name="filterPriority">Is a <see cref="FilterPriorityObj" />
        /// object that defines the settings for filtering.</param>
        public void SetFilterPriorityInfo(FilterPriorityObj filterPriority)
        {
            // Runs one UPDATE per filter, keyed by pluginid. A filter whose id is not stored
            // updates nothing, and no transaction wraps the updates, so rows already written stay
            // if a later one throws.
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                connection.Open();

                try
                {
                    foreach (FilterObj fo in filterPriority.Filters)
                    {
                        // This reverses the mapping in GetFilterPriorityInfo. A level other than
                        // Lib or Imapt2 stores engine id 0.
                        int engineId = 0;
                        switch (fo.FilterLevel)
                        {
                            case FilterLevelType.Lib:
                                engineId = 5;
                                break;
                            case FilterLevelType.Imapt2:
                                engineId = 1;
                                break;
                        }

                        using (OleDbCommand cmd = connection.CreateCommand())
                        {
                            OleDbParameter enabledParameter = cmd.CreateParameter();
                            enabledParameter.DbType = DbType.String;
                            enabledParameter.ParameterName = "@Index";
                            // This reverses the +1 applied when reading: priority 3 is stored as
                            // index 2.
                            enabledParameter.Value = fo.Priority - 1;


                            OleDbParameter engineParameter = cmd.CreateParameter();
                            engineParameter.DbType = DbType.Int32;
                            engineParameter.ParameterName = "@engineId";
                            engineParameter.Value = engineId;

                            OleDbParameter pluginParameter = cmd.CreateParameter();
                            pluginParameter.DbType = DbType.Int32;
                            pluginParameter.ParameterName = "@Id";
                            pluginParameter.Value = fo.Id;

                            // The parameters are added in the order of the placeholders: index,
                            // engine, then id.
                            cmd.CommandText = "UPDATE [ase_plugins] SET [pluginindex] = ?, [engineid] = ? WHERE [pluginid] = ?;";

                            cmd.Parameters.Add(enabledParameter);
                            cmd.Parameters.Add(engineParameter);
                            cmd.Parameters.Add(pluginParameter);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Traced and swallowed. WriteRefresh sits after the using block, so it still
                    // runs after this failure.
                    Trace.WriteLine("Error: SetFilterPriorityInfo - " + exception, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }

            // now notify NetworkLayer service to reload.
            _antispamConfiguration.WriteRefresh();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Gets the anti-spam data folder path.
        /// </summary>
        /// <value>The anti-spam data folder path.</value>
        private string AntiSpamDataFolderPath
        {
            // Path.Combine keeps the trailing backslash, so the result names the Data folder as a
            // directory path under MEProductFolder.
            get { return Path.Combine(MEProductFolder, @"Data\"); }
        }

        #endregion

        #endregion

        #endregion
    }
}
