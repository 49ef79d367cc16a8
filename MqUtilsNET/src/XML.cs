/*
 * Writes an ADO recordset in the layout of ADO's persisted XML: a schema section describing every
 * column, then a data section with one element per record. Every column is declared as a nullable
 * string whose maximum length is the column's defined size, whatever its real type. Values go
 * through MqCenUtils.IfNull, so dates come out in its output format.
 */
using System.Xml;

namespace MqUtilsNET
{
    public static class XML
    {
        /// <summary>
        /// The root element binds the prefixes s, dt, rs and z to these namespaces, so everything
        /// written in them below uses the short prefix.
        /// </summary>
        private const string NS_S = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private const string NS_DT = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private const string NS_RS = "urn:schemas-microsoft-com:rowset";
        private const string NS_Z = "#RowsetSchema";

        /// <summary>
        /// Saves the recordset in the ADO persisted XML format: the row schema, then one z:row per
        /// record with a non-null value as an attribute.
        /// </summary>
        public static void RecordsetToADOXML(ADODB.Recordset recordset, string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("xml");
                writer.WriteAttributeString("xmlns", "s", null, NS_S);
                writer.WriteAttributeString("xmlns", "dt", null, NS_DT);
                writer.WriteAttributeString("xmlns", "rs", null, NS_RS);
                writer.WriteAttributeString("xmlns", "z", null, NS_Z);

                writer.WriteStartElement("Schema", NS_S);
                writer.WriteAttributeString("id", "RowsetSchema");
                writer.WriteStartElement("ElementType", NS_S);
                writer.WriteAttributeString("name", "row");
                writer.WriteAttributeString("content", "eltOnly");
                // Because rs is already declared on the root, passing its namespace writes this
                // attribute as rs:updatable.
                writer.WriteAttributeString("updatable", NS_RS, "true");
                int number = 1;
                foreach (ADODB.Field field in recordset.Fields)
                {
                    writer.WriteStartElement("AttributeType", NS_S);
                    // Column names that are not valid XML names are encoded, for example a space
                    // becomes _x0020_, and the real name is then kept in rs:name.
                    writer.WriteAttributeString("name", XmlConvert.EncodeLocalName(field.Name));
                    if (XmlConvert.EncodeLocalName(field.Name) != field.Name) writer.WriteAttributeString("name", NS_RS, field.Name);
                    // Column numbers start at 1 and follow the recordset's field order.
                    writer.WriteAttributeString("number", NS_RS, (number++).ToString());
                    writer.WriteAttributeString("nullable", NS_RS, "true");
                    writer.WriteAttributeString("write", NS_RS, "true");
                    writer.WriteStartElement("datatype", NS_S);
                    writer.WriteAttributeString("type", NS_DT, "string");
                    writer.WriteAttributeString("maxLength", NS_DT, field.DefinedSize.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("extends", NS_S);
                writer.WriteAttributeString("type", "rs:rowbase");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteStartElement("data", NS_RS);
                if (recordset.RecordCount > 0)
                {
                    // The loop moves the recordset's own cursor, which is left at EOF afterwards.
                    for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                    {
                        writer.WriteStartElement("row", NS_Z);
                        foreach (ADODB.Field field in recordset.Fields)
                        {
                            string value = MqCenUtils.IfNull(field.Value);
                            // A null value gets no attribute at all, and row attributes use the
                            // same encoded names as the schema.
                            if (field.Value != System.DBNull.Value) writer.WriteAttributeString(XmlConvert.EncodeLocalName(field.Name), value);
                        }
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
