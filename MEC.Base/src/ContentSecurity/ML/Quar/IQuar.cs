using System;
using System.Collections.Generic;
using System.IO;

namespace ContentSecurity.ML.Quar
{
    /// <summary>The quarantine, served by the configuration server; commands by name.</summary>
    public interface IQuar
    {
        bool ExecCommand(string command, object param1, object param2, out object result);
        bool ExecCommand(string command, string param1, string param2, string param3, ref object result);
        bool DeleteQuarItem(string itemId, object reserved);
        QuarItemProps GetQuarItemProps(string itemId);
        void GetItemData(string itemId, ref Stream data);
        string GetUserId(string sidOrEmail);
        string GetUserAddress(string userId);
        List<string> GetAllServernames();
    }

    /// <summary>Result of the "quarinfo" command.</summary>
    public interface IQuarInfo
    {
        int GetNumberItems();
    }

    /// <summary>One search result, in pages.</summary>
    public interface IQuarSnapshot
    {
        int TotalItems { get; }
        int Pages { get; }
        int ItemsPerPage { set; }
        /// <summary>Page <paramref name="page"/>, counted from 1.</summary>
        QuarItemProps[] GetPage(int page);
    }

    /// <summary>The properties of one quarantined item.</summary>
    [Serializable]
    public class QuarItemProps
    {
        public string itemsubject;
        public string itemsender;
        public string itemrecipients;
        public DateTime dtrec;

        public string ID { get; set; }
        public string MsgID { get; set; }
        /// <summary>Index of the module that quarantined the item.</summary>
        public int Module { get; set; }
        public string ThreatReport { get; set; }
        public string ServerName { get; set; }

        public string Subject => itemsubject;
        public string Sender => itemsender;
        /// <summary>Recipients separated by ';'.</summary>
        public string Recipients => itemrecipients;
        public DateTime Received => dtrec;
        /// <summary>Empty with no date, as for a processed item.</summary>
        public string ReceivedSTR => dtrec == default(DateTime) ? string.Empty : dtrec.ToString();
    }
}
