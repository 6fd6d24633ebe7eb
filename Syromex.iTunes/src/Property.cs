/*
 * Reads and writes a "hohm" record whose first child node holds its payload, either a tagged
 * string or raw bytes. A string payload starts with a 16-byte header: an Int32 encoding flag at
 * offset 0 and the text's byte length at offset 4, both in the record's byte order. The text
 * follows the header. Each setter overwrites the first child's data when that child is an
 * UnknownNode and otherwise appends a new child. GetHohmChildValue scans a container for a record
 * of a given kind and returns its text.
 */
using System;
using System.Text;


namespace Syromex.iTunes {
    public class Property : Hohm, IItem {
        public Property(INode node, Endian endian) : base(node, endian) { }

        /// <summary>
        /// Writes the header and text right away through SetStringValue, so GetStringValue works on
        /// the new record.
        /// </summary>
        public Property(HohmKind kind, PropertyEncoding encodingFlag, string value, Endian endian) : base(kind, 2, 0, endian) {
            SetStringValue(encodingFlag, value);
        }

        public Property(HohmKind type, byte[] data, Endian endian) : base(type, 0, 0, endian) {
            SetBytesValue(data);
        }

        #region Public Methods

        /// <summary>
        /// Keeps the encoding flag already stored. This needs an existing payload, because Content
        /// throws InvalidOperationException when there is none.
        /// </summary>
        public void SetStringValue(string value) {
            SetStringValue(ReadEncoding(), value);
        }

        private PropertyEncoding ReadEncoding() {
            return (PropertyEncoding)EndianAwareBinaryReader.ReadInt32(Content.Data, 0, endian);
        }

        public string GetStringValue() {
            UnknownNode valueNode = Content;

            // The text is taken from the end of the payload rather than from offset 16. For a
            // 20-byte payload with length 4, that is bytes 16 to 19.
            int strLength = EndianAwareBinaryReader.ReadInt32(valueNode.Data, 4, endian);

            return GetEncoding(ReadEncoding()).GetString(valueNode.Data, valueNode.Data.Length - strLength, strLength);
        }

        public void SetBytesValue(byte[] value) {
            if (this.data != null && this.data.Children.Count > 0) {
                UnknownNode node = this.data.Children[0] as UnknownNode;
                if (node != null) {
                    node.Data = value;
                    return;
                }
            }
            data.Children.Add(new UnknownNode(value));
        }

        /// <summary>
        /// Returns a clone, so changes the caller makes to the array leave the stored payload
        /// unchanged. If there is no UnknownNode payload, it returns an empty array.
        /// </summary>
        public byte[] GetBytesValue() {
            if (data != null && data.Children.Count > 0) {
                UnknownNode node = data.Children[0] as UnknownNode;
                if (node != null) {
                    return (byte[])node.Data.Clone();
                }
            }
            return new byte[0];
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// The Unicode flag follows the record's byte order. A flag that matches no case falls back
        /// to Encoding.Default.
        /// </summary>
        private Encoding GetEncoding(PropertyEncoding encoding) {
            switch (encoding) {
                case PropertyEncoding.ASCII: {
                        return Encoding.ASCII;
                    }
                case PropertyEncoding.Unicode: {
                        if (endian == Endian.Big) {
                            return Encoding.BigEndianUnicode;
                        }
                        return Encoding.Unicode;
                    }
                case PropertyEncoding.UTF8: {
                        return Encoding.UTF8;
                    }
                case PropertyEncoding.Windows1252: {
                        return Encoding.GetEncoding("windows-1252");
                    }
            }
            return Encoding.Default;
        }


        public void SetStringValue(PropertyEncoding encodingFlag, string value) {
            byte[] strBytes;
            // A Windows-1252 request is stored as UTF-16 text in the property's byte order, and
            // the flag written is Unicode, so the record never reads back as Windows1252.
            if (encodingFlag == PropertyEncoding.Windows1252) {
                encodingFlag = PropertyEncoding.Unicode;
            }
            strBytes = GetEncoding(encodingFlag).GetBytes(value);
            // Bytes 8 to 15 of the header stay zero. For example, "ab" as UTF8 gives an 18-byte
            // payload: flag at 0, length 2 at 4, and the text at 16 and 17.
            int dataOffset = 16;
            byte[] bytes = new byte[strBytes.Length + dataOffset];
            EndianAwareBinaryWriter.WriteInt(bytes, 0, (int)encodingFlag, endian);
            EndianAwareBinaryWriter.WriteInt(bytes, 4, strBytes.Length, endian);
            Array.Copy(strBytes, 0, bytes, dataOffset, strBytes.Length);
            if (data.Children.Count > 0) {
                UnknownNode node = data.Children[0] as UnknownNode;
                if (node != null) {
                    node.Data = bytes;
                    return;
                }
            }
            data.Children.Add(new UnknownNode(bytes));
        }

        /// <summary>
        /// Checks only NodeContainer children whose signature is "hohm". It returns the text of the
        /// first one whose Kind matches, or an empty string if none does.
        /// </summary>
        public static string GetHohmChildValue(NodeContainer data, HohmKind type, Endian endian) {
            foreach (INode node in data.Children) {
                if (node is NodeContainer) {
                    NodeContainer container = (NodeContainer)node;
                    if (container.Signature == "hohm") {
                        Property hohm = new Property(node, endian);
                        if (hohm.Kind == type) {
                            return hohm.GetStringValue();
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Throws when there are no children or when the first child is not an UnknownNode.
        /// </summary>
        internal UnknownNode Content {
            get {
                if (data.Children.Count <= 0) {
                    throw new InvalidOperationException();
                }
                UnknownNode content = data.Children[0] as UnknownNode;
                if (content == null) {
                    throw new InvalidOperationException();
                }
                return content;

            }
        }

        #endregion
    }
}
