/*
 * Creates a Note table with an identity key and inserts the text from the first argument, or a
 * default. It then selects that row by the key the insert reports and prints it. The exit code is
 * 1 when the insert fails, after printing its error, and 0 otherwise.
 */
using System;
using System.Xml;
using Garlezo.Core.Data;

namespace DataRoundTrip
{
    /// <summary>
    /// Writes a note through KxData into the Garlezo database and reads it back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var text = args.Length > 0 ? args[0] : "Hello from KxData";

            // Fails, and is logged, when the table is there already.
            new KxData("x", "CREATE TABLE Note (NoteId int IDENTITY(1,1) NOT NULL PRIMARY KEY, Text nvarchar(200) NULL)", TargetType.Static, ActionType.Update).Execute();

            var insert = new KxData("note", "Note", TargetType.Table, ActionType.Insert);
            insert.AutoKeyField = new KxDataValue("NoteId", 0, KxValueType.Int);
            insert.AddParameter("Text", text, KxValueType.String);
            if (!insert.Execute())
            {
                Console.WriteLine(insert.LastError);
                return 1;
            }

            var select = new KxData("note", "Note", TargetType.Table, ActionType.Select);
            select.AddKeyField("NoteId", insert.Identifier, KxValueType.Int);
            // The select's result is not checked: when it fails or finds no row, nothing is
            // printed and the program still returns 0.
            select.Execute();
            foreach (XmlNode row in select.GetNodesFromData())
            {
                Console.WriteLine("Note {0}: {1}", row["noteid"].InnerText, row["text"].InnerText);
            }
            return 0;
        }
    }
}
