/*
 * Holds a table's name, ID and column list, and converts it to and from XML in a memory stream. It
 * also encrypts and decrypts byte arrays with TripleDES, using a key and IV both derived from one
 * key string. A round trip serializes a TableSchema, takes the stream's bytes and passes them to
 * Encrypt. To reverse it, call Decrypt with the same key string, wrap the result in a MemoryStream
 * and call Deserialize.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace DORTAVO.Xml.Serialization
{
    [Serializable]
    public class TableSchema
    {
        private string m_tableName;
        private string m_tableID;
        private List<ColumnSchema> m_columnSchemaList;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while
        /// deserializing; it then fills the public properties, not the private fields.
        /// </summary>
        public TableSchema() { }
        public TableSchema(string TableName, string TableID, List<ColumnSchema> ColumnSchemaList)
        {
            this.TableName = TableName;
            this.TableID = TableID;
            this.ColumnSchemaList = ColumnSchemaList;
        }

        public string TableName
        {
            get { return m_tableName; }
            set { m_tableName = value; }
        }
        public string TableID
        {
            get { return m_tableID; }
            set { m_tableID = value; }
        }
        public List<ColumnSchema> ColumnSchemaList
        {
            get { return m_columnSchemaList; }
            set { m_columnSchemaList = value; }
        }

        /// <summary>
        /// Convert the TableSchema to MemoryStream
        /// </summary>
        /// <param name="ms">return the memory stream</param>
        /// <param name="tableSchema">the table schema to serialize</param>
        public static void Serialize(out MemoryStream ms, TableSchema tableSchema)
        {
            // The stream comes back positioned at the end of the written XML, so a caller must set
            // Position to 0 before reading it or passing it to Deserialize.
            ms = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(typeof(TableSchema));
            serializer.Serialize(ms, tableSchema);
        }
        /// <summary>
        /// Use xmlSerializer to Deserialize the stream as a TableSchema instance.
        /// The stream is closed afterwards.
        /// </summary>
        /// <param name="ms">stream holding a serialized TableSchema</param>
        /// <returns>TableSchema</returns>
        public static TableSchema Deserialize(MemoryStream ms)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(TableSchema));
            TableSchema tableSchema = (TableSchema)xmlSerializer.Deserialize(ms);
            // Closing here means the caller's stream can't be reused after deserializing.
            ms.Close();
            return tableSchema;
        }
    } //class
} //namespace

namespace DORTAVO.Security.Cryptography
{
    public class TableSchemaCryptoSecurity
    {
        /// <summary>
        /// Cycles through the key's characters, subtracting the index and truncating to a byte;
        /// e.g. key "ab" with len 3 gives 97, 97, 95. The same string and length always give the
        /// same bytes, which lets Decrypt rebuild Encrypt's key and IV.
        /// </summary>
        private static byte[] Generate(string keyString, int len)
        {
            byte[] data = new byte[len];
            for(var i=0;i<len;i++)
            {
                data[i] = (byte)(keyString[i % keyString.Length] - i);
            }
            return data;
        }
        /// <summary>
        /// Encrypt the given data with given key
        /// </summary>
        /// <param name="source"> the data to be encrypted</param>
        /// <param name="key"> key for encrypt</param>
        /// <returns>encrypted data</returns>
        public static byte[] Encrypt(byte[] source, string key)
        {
            // Reading tdsp.Key.Length and tdsp.IV.Length uses the provider's default sizes, so the
            // derived arrays always match the algorithm.
            var tdsp = new TripleDESCryptoServiceProvider();
            // Generate the key and IV vectors.
            tdsp.Key = Generate(key , tdsp.Key.Length);
            // Since Generate is deterministic, the IV equals the first IV.Length bytes of the key.
            tdsp.IV = Generate(key , tdsp.IV.Length);

            using (var ms = new MemoryStream())
            {
                // Encrypt the data by writing it to a stream.
                CryptoStream cs = new CryptoStream(ms, tdsp.CreateEncryptor(tdsp.Key, tdsp.IV), CryptoStreamMode.Write);
                cs.Write(source, 0, source.Length);
                // Closing the CryptoStream writes the final padded block into ms; calling ToArray
                // before this would lose it.
                cs.Close();
                return ms.ToArray();
            }
        }

        public static byte[] Decrypt(byte[] encdata, string key)
        {
            var tdsp = new TripleDESCryptoServiceProvider();
            // Generate the key and IV vectors.
            tdsp.Key = Generate(key, tdsp.Key.Length);
            tdsp.IV = Generate(key, tdsp.IV.Length);

            // Decrypt the data by writing it to a stream.
            using (MemoryStream ms = new MemoryStream())
            using (ICryptoTransform decryptor = tdsp.CreateDecryptor(tdsp.Key, tdsp.IV))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
            {
                cs.Write(encdata, 0, encdata.Length);
                // Close processes the final block and strips padding, so a wrong key or altered
                // data may throw a CryptographicException here.
                cs.Close();
                byte[] decData = ms.ToArray();
                ms.Close();
                return decData;
            }
        }

    }
}

namespace DORTAVO.Xml.Serialization
{
    [Serializable]
    public struct ColumnSchema
    {
        /// <summary>
        /// The fields are public so XmlSerializer writes each one as an element of the column.
        /// </summary>
        public int m_columnIndex;   
        public string m_columnName; 
        public string m_columnID;   
        public string m_columntype; 
        public bool m_isEncrypted;  
        public bool m_isPrimaryKey;
    } //struct
} //namespace
