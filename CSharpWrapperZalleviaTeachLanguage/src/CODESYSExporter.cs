/*
 * Writes an XML export of a project tree to a StreamWriter, with one entry for each folder, global
 * variable list, data type or program unit. Call start first, then any number of folder, gvl, dut
 * and pou calls, then finish, because start opens the enclosing list and finish closes it. Each
 * public builder goes through itemBegin, which registers the node in nodes and writes its header.
 * The builder then writes its interface and implementation text sections line by line, and itemEnd
 * closes the entry. The GUID that a builder returns is how a later entry names this one as its
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// A node as registered by itemBegin; the parent links let itemBegin rebuild the
    /// slash-separated path of an entry.
    /// </summary>
    class NodeItem
    {
        public Guid guid { get; set; }
        public string name { get; set; }
        public NodeItem parent { get; set; }
    }

    class CODESYSExporter
    {
        public static Guid GUID_NULL = new Guid("00000000-0000-0000-0000-000000000000");
        public static Guid GUID_FOLDER = new Guid("738bea1e-99bb-4f04-90bb-a7a567e74e3a");
        public static Guid GUID_GVL = new Guid("ffbfa93a-b94d-45fc-a329-229860183b1d");
        public static Guid GUID_POU = new Guid("6f9dac99-8de1-4efc-8465-68ac443b7d08");
        public static Guid GUID_METHOD = new Guid("f8a58466-d7f6-439f-bbb8-d4600e41d099");
        public static Guid GUID_DUT = new Guid("2db5746d-d284-4425-9f7f-2663a34b0ebc");

        private StreamWriter outputStream { get; set; }
        /// <summary>
        /// Every node created so far, keyed by its GUID; itemBegin looks up ancestors here, so any
        /// parent other than one with Guid.Empty must have been created by this exporter.
        /// </summary>
        private Dictionary<Guid, NodeItem> nodes { get; set; } = new Dictionary<Guid, NodeItem>();

        public CODESYSExporter(StreamWriter outputStream)
        {
            this.outputStream = outputStream;
        }

        public void start()
        {
            write("<?xml version='1.0' encoding='Windows-1252'?>\r\n<ExportFile xml:space = 'preserve' >\r\n <StructuredView >\r\n  <Single Type = '{3daac5e4-660e-42e4-9cea-3711b98bfb63}' Method = 'IArchivable' >\r\n   <List2 Name = 'EntryList' >\r\n\r\n");
        }

        public Guid folder(string name, NodeItem parent)
        {
            var id = itemBegin(GUID_FOLDER, name, parent);
            itemEnd();
            return id;
        }

        public Guid gvl(string name, string gvl, NodeItem parent)
        {
            var id = itemBegin(GUID_GVL, name, parent);
            itfBegin();
            lines(gvl);
            itfEnd();
            itemEnd();
            return id;
        }

        public Guid dut(string name, string dut, NodeItem parent)
        {
            // Same shape as gvl, a single interface text section, but typed with GUID_DUT and
            // written through the dutBegin and dutEnd pair.
            var id = dutBegin(name, parent);
            lines(dut);
            dutEnd();
            return id;
        }

        public Guid pou(string name, string itf, string impl, NodeItem parent)
        {
            // The interface text comes before the implementation text, and each gets its own
            // TextLines array.
            var id = itemBegin(GUID_POU, name, parent);
            itfBegin();
            lines(itf);
            itfEnd();
            implBegin();
            lines(impl);
            implEnd();
            itemEnd();
            return id;
        }

        public void finish()
        {
            write("   </List2>\r\n  </Single>\r\n </StructuredView>\r\n</ExportFile>\r\n");
        }

        private string escape(string data)
        {
            // The ampersand is replaced first so the entities added afterwards are not escaped a
            // second time; for example, a<b becomes a&lt;b and not a&amp;lt;b.
            return data.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        private void write(string data)
        {
            outputStream.Write(data);
            // Flushing after every write pushes everything written so far into the stream even if
            // a later step throws.
            outputStream.Flush();
        }

        private Guid newGUID()
        {
            return Guid.NewGuid();
        }

        private Guid itemBegin(Guid typeGUID, string name, NodeItem parent)
        {
            var item = new NodeItem() { parent = parent, name = name, guid = newGUID() };
            nodes.Add(item.guid, item);

            var path = "";
            // Walks up from the new node until it reaches a parent GUID of Guid.Empty, prepending
            // each name; folder A under a root parent, then pou B with A's node as parent, gives
            // /A/B. A parent whose guid is neither Empty nor in nodes throws KeyNotFoundException,
            // and parent itself must not be null.
            for (var guid = item.guid; guid != Guid.Empty; guid = nodes[guid].parent.guid)
            {
                path = "/" + nodes[guid].name + path;
            }
            // Braces are doubled because of String.Format; "{{{5}}}" yields the type GUID wrapped
            // in literal braces. The name is escaped like the text lines.
            var input = String.Format("    <!-- {0} -->\r\n    <Single Type='{{6198ad31-4b98-445c-927f-3258a0e82fe3}}' Method='IArchivable'>\r\n     <Single Name='IsRoot' Type='bool'>{1}</Single>\r\n     <Single Name='MetaObject' Type='{{81297157-7ec9-45ce-845e-84cab2b88ade}}' Method='IArchivable'>\r\n      <Single Name='Guid' Type='System.Guid'>{2}</Single>\r\n      <Single Name='ParentGuid' Type='System.Guid'>{3}</Single>\r\n      <Single Name='Name' Type='string'>{4}</Single>\r\n      <Single Name='TypeGuid' Type='System.Guid'>{5}</Single>\r\n     </Single>\r\n     <Single Name='ParentSVNodeGuid' Type='System.Guid'>{3}</Single>\r\n     <Single Name='Object' Type='{{{5}}}' Method='IArchivable'>\r\n", path, parent.guid == Guid.Empty, item.guid, parent.guid, escape(name), typeGUID);
            // IsRoot is written as True or False by bool formatting and is true only when the
            // parent GUID is empty.
            write(input);
            return item.guid;
        }

        private void itfBegin()
        {
            write("      <Single Name='Interface' Type='{a9ed5b7e-75c5-4651-af16-d2c27e98cb94}' Method='IArchivable'>\r\n       <Single Name = 'TextDocument' Type = '{f3878285-8e4f-490b-bb1b-9acbb7eb04db}' Method = 'IArchivable'>\r\n        <Array Name = 'TextLines' Type = '{a5de0b0b-1cb5-4913-ac21-9d70293ec00d}'>\r\n");
        }

        private void itfEnd()
        {
            write("       </Array>\r\n       </Single>\r\n      </Single>\r\n");

        }

        private void implBegin()
        {
            write("     <Single Name='Implementation' Type='{3b83b776-fb25-43b8-99f2-3c507c9143fc}' Method='IArchivable'>\r\n       <Single Name='TextDocument' Type='{f3878285-8e4f-490b-bb1b-9acbb7eb04db}' Method='IArchivable'>\r\n        <Array Name='TextLines' Type='{a5de0b0b-1cb5-4913-ac21-9d70293ec00d}'>\r\n");
        }

        private void implEnd()
        {
            write("       </Array>\r\n       </Single>\r\n      </Single>\r\n");

        }

        private void itemEnd()
        {
            write("     </Single>\r\n    </Single>\r\n\r\n");
        }

        private void lineBegin()
        {
            write("         <Single Type='{a5de0b0b-1cb5-4913-ac21-9d70293ec00d}' Method='IArchivable'><Single Name='Text' Type='string'>");
        }

        private void lineEnd()
        {
            write("</Single></Single>\r\n");
        }

        private void lines(string data)
        {
            // Splits on \r\n, \r, \n or \n\r, so mixed line endings each count once, and every
            // piece, empty ones included, becomes a TextLines entry; "a\r\nb\n" yields a, b and an
            // empty line, and an empty string yields one empty line.
            var lines = Regex.Split(data, @"\r\n?|\n\r?");
            foreach (var line in lines)
            {
                lineBegin();
                write(escape(line));
                lineEnd();
            }
        }

        private Guid dutBegin(string name,NodeItem parent)
        {
            // Leaves the interface section open; dutEnd closes it and then the entry, so the two
            // calls must wrap the text lines as a pair.
            var id = itemBegin(GUID_DUT, name, parent);
            itfBegin();
            return id;
        }

        private void dutEnd()
        {
            itfEnd();
            itemEnd();
        }
    }
}
