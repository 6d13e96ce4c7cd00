/*
 * Holds the receive state for one socket peer: the socket, its token, IP, user info and type, plus
 * the buffers and counters used while data arrives. Received text and bytes build up through
 * setters that append. The length counters and read status track progress until GCCollection
 * clears them and closes any open file stream. Passing true to GCCollection also tears down the
 * socket through removeSocket. Custom serialization writes only the private scalar and string
 * fields, under their names with underscores stripped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Dynamic;
//Microsoft.CSharp.dll

namespace pub.DranelorSocket
{
    public class InfoModel : ISerializable
    {
        long intTotalDataLen_ = 0;
        long intDataLen_ = 0;
        long intSumDataLen_ = 0;
        List<byte> lstRecieveData_ = new List<byte>();
        /// <summary>
        /// Byte length of the marker "&lt;intDataLen&gt;" in UTF-8; every character is ASCII, so
        /// this starts at 12, and GCCollection does not reset it.
        /// </summary>
        int intWithLen_ = System.Text.Encoding.UTF8.GetBytes("<intDataLen>").Length;//<intDataLen>长度
        /// <summary>
        /// Starts at -1, and GCCollection sets it back to -1.
        /// </summary>
        int intReadStatus_ = -1;
        int intSocketType_ = 0;
        string strToken_ = null;
        Socket sc_ = null;
        public FileStream fStream = null;
        Map userInfo_ = null;
        StringBuilder strRecieveData_ = new StringBuilder();
        string strIP_;

        public Socket sSocket
        {
            get { return sc_; }
            set
            {
                sc_ = value;
            }
        }
        public int intSocketType
        {
            get { return intSocketType_; }
            set
            {
                intSocketType_ = value;
            }
        }
        public Map mUserInfo
        {
            get { return userInfo_; }
            set
            {
                userInfo_ = value;
            }
        }
        public string strToken
        {
            get { return strToken_; }
            set
            {
                strToken_ = value;
            }
        }
        public string strIP
        {
            get { return strIP_; }
            set
            {
                strIP_ = value;
            }
        }

        public int intReadStatus
        {
            get { return intReadStatus_; }
            set
            {
                intReadStatus_ = value;
            }
        }
        public string strRecieveData
        {
            get
            {
                return strRecieveData_ == null ? null : strRecieveData_.ToString();
            }
            set
            {
                // Assigning appends to the existing text rather than replacing it; only
                // GCCollection empties the builder.
                strRecieveData_.Append(value);
            }
        }
        /// <summary>
        /// Assigning appends the given bytes, while the getter returns the live list itself, so
        /// callers and GCCollection work on the same buffer.
        /// </summary>
        public List<byte> ArrayRecieveData
        {
            set
            {
                lstRecieveData_.AddRange(value);
            }
            get
            {
                return lstRecieveData_;
            }
        }

        public int intWithLen
        {
            set
            {
                intWithLen_ = value;
            }
            get
            {
                return intWithLen_;
            }
        }
        public long intDataLen
        {
            set
            {
                intDataLen_ = value;
            }
            get { return intDataLen_; }
        }

        public long intTotalDataLen
        {
            set
            {
                intTotalDataLen_ = value;
            }
            get { return intTotalDataLen_; }
        }

        public long intSumDataLen
        {
            set
            {
                intSumDataLen_ = value;
            }
            get { return intSumDataLen_; }
        }
        public void GCCollection()
        {
            GCCollection(false);
        }
        /// <summary>
        /// Clears both receive buffers and zeroes the three length counters, then flushes and
        /// closes the file stream and drops the reference so a later call skips it. Socket type,
        /// token, IP, user info and intWithLen are kept; passing true also closes the socket.
        /// </summary>
        public void GCCollection(bool bol)
        {
            strRecieveData_.Clear();
            ArrayRecieveData.Clear();
            intReadStatus = -1;
            intDataLen_ = 0;
            intSumDataLen_ = 0;
            intTotalDataLen_ = 0;
            if (fStream != null)
            {
                fStream.Flush();
                fStream.Close();
                fStream.Dispose();
                fStream = null;
            }
            if (bol) removeSocket();
        }
        public void removeSocket()
        {
            try
            {
                if (sSocket != null)
                {
                    // Shutdown is only tried while still connected, and a SocketException from it
                    // is logged but does not stop the Close and Dispose below.
                    try { if (sSocket.Connected) sSocket.Shutdown(SocketShutdown.Both); } catch (SocketException e) { setLog.Info("removeSocketError", e.ToString()); }
                    sSocket.Close();
                    sSocket.Dispose();
                    sSocket = null;

                }
            }
            catch (Exception e)
            {
                // Any other failure while closing is logged instead of thrown, and the finally
                // block still forces a garbage collection.
                setLog.Info("removeSocketError", e.ToString());
            }
            finally
            {
                System.GC.Collect();
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            ((ISerializable)this).GetObjectData(info, context);
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Type type = this.GetType();
            // Reflection picks only non-public instance fields of primitive, value or string type,
            // so the socket, user map and both buffers are left out; fStream is public and is
            // skipped as well.
            var _primitiveFields = type.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                            .Where(f => f.FieldType.IsPrimitive || f.FieldType.IsValueType || (f.FieldType == typeof(string)))
                                            .Select(o => new
                                            {
                                                Name = o.Name,
                                                Value = o.GetValue(this)
                                            });
            foreach (var prop in _primitiveFields)
            {
                // Underscores are removed from each field name, so intDataLen_ is stored as
                // intDataLen and strIP_ as strIP.
                info.AddValue(prop.Name.Replace("_", ""), prop.Value);
            }
        }
    }
}
