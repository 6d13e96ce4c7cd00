/*
 * Static helpers that check and convert loosely typed values: string, number and e-mail checks, a
 * readable file size, and conversions between DataTable, DataRow, XML nodes, JSON text, Map and
 * List<Map>, all routed through JSON text. Most conversions choose their branch by the runtime
 * type's short Name and round-trip through Json.NET. GetJsonString and RecursionMapToDictionary
 * turn nested Map values into plain dictionaries and arrays so they serialize as JSON objects. The
 * class also reads database connection entries from an XML file, keeping them in CacheInfo, copies
 * Map values into model properties by reflection, and gzips byte arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace pub
{
    /// <summary>
	/// 	<para>时间:2014-12-31</para>
	/// <para>名称:数据验证控制器</para>
	/// <para>用途:验证常用的数据，及数据转换</para>
	/// <para>方法:类方法</para>
    /// <para>通用: 是支持通用型代码调用</para>
    /// </summary>
   public class valueControler
	{
        #region 数据验证
        public static bool isNullorEmpty(String str) {
            // Returns true for null, the empty string, and the literal texts "null" and
            // "undefined", which often arrive from script clients in place of a missing value.
            return !(!String.IsNullOrEmpty(str) && str != "null" && str != "undefined");
        }
        /// <summary>
        /// Only an unbroken run of digits passes, so "-5", "3.0" and "" all fail.
        /// </summary>
        public static bool isNum(object obj) { return Regex.Match(obj.ToString(), "^\\d+$").Success; }
        public static bool bDouble(object obj)
        {
            // Null and empty text are rejected before parsing.
            if (obj == null || obj.ToString() == "") return false;
            double r;
            // TryParse uses the current culture, so "1,5" or "1.5" may pass depending on the
            // server's settings.
            if (double.TryParse(obj.ToString(), out r))
            {
                return true;
            }
            return false;
        }
        public static Double getFloat(object obj) {
            // Any text that is not a number gives 0, so a caller cannot tell 0 from invalid input.
            if (bDouble(obj.ToString()))
            {
                return System.Convert.ToDouble(obj.ToString());
            }
            else
                return 0;
        }
        public static bool bEMail(object obj) {
            if (obj != null && !String.IsNullOrEmpty(obj.ToString())){
               // Leading and trailing whitespace is allowed, the local part takes letters, digits,
               // '_' and '-' with dot-separated word parts, and the last domain label must be 2 to
               // 5 word characters.
               String OpRegExp="^\\s*([A-Za-z0-9_-]+(\\.\\w+)*@(\\w+\\.)+\\w{2,5})\\s*$"; ;
               Regex re = new Regex(OpRegExp);
               return re.Match(obj.ToString()).Success;
            }
            else
                return false;
        }
        /// <summary>
        /// 获取文件大小信息
        /// </summary>
        /// <param name="localFilePath"></param>
        /// <returns></returns>
        public static Map getFileSize(String localFilePath) {
            // Returns a Map with intFileSize (raw bytes), len (scaled size rounded to two
            // decimals), extension, unit and result "ok"; a missing file returns the setLog error
            // map instead.
            Map objMap = new Map();
            //获取文件的信息
            FileInfo info = new FileInfo(@localFilePath);
            if (!info.Exists) { return setLog.writeMapError("文件不存在或已删除"); }
            double len = info.Length;
            String unit = "字节";
            // The strict comparison keeps exactly 1024 bytes as 1024 字节. For 3,145,728 bytes:
            // 3,145,728 to 3072 KB to 3 MB, so len is 3 and unit is MB.
            while (len > 1024) {
                switch (unit)
                {
                    case "字节":
                        unit = "KB";
                        break;
                    case "KB":
                        unit = "MB";
                        break;
                    case "MB":
                        unit = "GB";
                        break;
                }
                // The unit changes before the division, so unit and len stay in step on each pass.
                len = len / 1024;
            }
            objMap.put("intFileSize", info.Length);
            // Multiplying by 100, rounding and dividing keeps two decimals, e.g. 2.456 becomes
            // 2.46.
            objMap.put("len", Math.Round(len * 100) / 100);
            objMap.put("extension", info.Extension);
            objMap.put("unit", unit);
            objMap.put("result", "ok");
            return objMap;
        }
        /// <summary>
        /// 字符正则验证
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool StringRegex(object obj) {
            if (obj != null)
            {
                String tmpStr = obj.ToString();
                // The text is matched against this fixed pattern, and the result is only whether
                // it matched.
                Regex re = new Regex("^/[/]/*/^/\"//");
                Match ma = re.Match(tmpStr);
                return ma.Success;
            }
            else
                return false;
        }
        /// <summary>
        /// 转换成Map
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Map ObjectToSortedMap(object obj) {
            // Delegates to objectToObject, which serializes a Map source or parses any other
            // value's ToString() as JSON.
            return (Map)objectToObject(obj, typeof(Map));
        }
        /// <summary>
        /// 转换成动态类型数据
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static dynamic objectToDynamic(object obj) {
            // Any value is first turned into JSON text, then parsed back, giving Json.NET's
            // dynamic tokens.
            return JsonConvert.DeserializeObject<dynamic>(valueControler.GetJsonString(obj));
        }
        /// <summary>
        /// 把object参数转换成Map -主要用在参数转换工作上
        /// </summary>
        /// <param name="obj">传进的参数</param>
        /// <returns>Map类型的key,value参数</returns>
        public static Map ObjectToMap(object obj)
        {
            // Null and the literal text "null" both give null rather than an empty Map.
            if (obj == null || (obj != null && obj.ToString() == "null")) { return null; }
            Map retuMap = new Map();
            // Branches on the short type name, so namespaces and generic arguments are ignored.
            switch (obj.GetType().Name)
            {
                // A table becomes a Map keyed "0", "1", ... by row index, each value a Map from
                // column name to cell value.
                case "DataTable":
                    DataTable tb = (DataTable)obj;
                    IEnumerator objIE = tb.Rows.GetEnumerator();
                    int i = 0; IEnumerator objIEColumn = tb.Columns.GetEnumerator();
                    // An empty table yields an empty Map.
                    while (objIE.MoveNext()) {
                        DataRow dr = (DataRow)objIE.Current;
                        Map innerMap = new Map();
                        string cloumnName = "";
                        while (objIEColumn.MoveNext()) {
                            cloumnName = objIEColumn.Current.ToString();
                            innerMap.put(cloumnName, dr[cloumnName]);
                        }
                        // Rows are keyed by position as strings, so the first row is under "0".
                        retuMap.put(i.ToString(), innerMap);
                        i++;
                        // The column enumerator is rewound so the next row walks every column
                        // again.
                        objIEColumn.Reset();
                    }
                    break;
                // A single row becomes a flat Map of column name to cell value.
                case "DataRow":
                    DataRow addr = obj as DataRow;
                    IEnumerator objIEC = addr.Table.Columns.GetEnumerator();
                    while (objIEC.MoveNext())
                    {
                        String cloumnName = (objIEC.Current as DataColumn).ColumnName;
                        retuMap.put(cloumnName, addr[cloumnName]);
                    }
                    break;
                // An existing Map is returned as the same instance, not a copy.
                case "Map":
                    retuMap = (Map)obj;
                    break;
                // Lists are refused here; objectToListMap handles them.
                case "List`1":
                    throw new Exception("数据不支持转换成Map,请尝试使用list<Map>");
                // A string is parsed as JSON into a Map.
                case "String":
                    obj = objectToObject(obj.ToString(), typeof(Map));
                    retuMap = (Map)obj; break;
                // Any other object is serialized to JSON and fed back in, which then takes the
                // String branch.
                default:
                    retuMap = ObjectToMap(GetJsonString(obj));
                    break;
            }
            return retuMap;
        }
        /// <summary>
        /// 把XmlNode格式的数据转成Map类型
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static Map XmlNodeToMap(XmlNode node) {
            Map retuMap = new Map();
            // Attributes become string entries keyed by attribute name, before any child nodes are
            // read.
            if (node.Attributes != null && node.Attributes.Count > 0)
            {
                IEnumerator objIE = node.Attributes.GetEnumerator();
                while (objIE.MoveNext())
                {
                    XmlAttribute tmpAttr = (XmlAttribute)objIE.Current;
                    retuMap.put(tmpAttr.Name, tmpAttr.Value);
                }
            }
            // Leaf nodes and nodes whose first child is CDATA keep their content as text under
            // InnerXml and InnerText instead of recursing.
            if (!node.HasChildNodes || (node.HasChildNodes && node.ChildNodes[0].Name == "#cdata-section")){
                retuMap.put("InnerXml", node.InnerXml);
                retuMap.put("InnerText", node.InnerText);
            }
            else {
                // Each child node is converted recursively and stored under its node name, so text
                // children appear under "#text".
                IEnumerator objIE = node.ChildNodes.GetEnumerator();
                while (objIE.MoveNext())
                {
                    XmlNode tmpNode = (XmlNode)objIE.Current;
                    // The first same-named child is stored as a Map; the second turns the entry
                    // into a List<Map>, and later ones are appended. A non-Map value already
                    // stored under that name, such as an attribute, is overwritten.
                    object tmpOld = retuMap.get(tmpNode.Name);
                    //同名子节点收集成 List<Map>
                    if (tmpOld is Map) retuMap.put(tmpNode.Name, new List<Map> { (Map)tmpOld, XmlNodeToMap(tmpNode) });
                    else if (tmpOld is List<Map>) ((List<Map>)tmpOld).Add(XmlNodeToMap(tmpNode));
                    else retuMap.put(tmpNode.Name, XmlNodeToMap(tmpNode));
                }
            }
            return retuMap;
        }
        /// <summary>
        /// 把表对象数据,转换成JArray
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static dynamic objectToJArray(object obj) {
            // A null type makes objectToObject parse obj.ToString() without a target type, so
            // array JSON comes back as a JArray.
            return objectToObject(obj, null);
        }
        /// <summary>
        /// 把一个对象转换成DataTable类型
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static DataTable objectToDataTable(object obj) {
            // Null input returns null instead of reaching the type checks.
            if (obj == null) return null;
            return (DataTable)objectToObject(obj, typeof(DataTable));
        }
        /// <summary>
        /// 数据转换成list<Map>
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static List<Map> objectToListMap(object obj) {
            if (obj == null) return null;
            return (List<Map>)objectToObject(obj,typeof(List<Map>));
        }
        /// <summary>
        /// 把数据转换成指定类型
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static dynamic objectToObject(object obj,Type type) {
            // Without a target type, obj.ToString() must already be JSON text.
            if (type == null)
                return JsonConvert.DeserializeObject(obj.ToString());
            String strTypeName = obj.GetType().Name;
            // List sources are matched only by the short name "List`1".
            if (strTypeName == "List`1")
            {
                if (type.Name == strTypeName)
                {
                    // A list asked for as a list type is returned unchanged.
                    return obj;
                }
                else {
                    // Other targets get the list serialized by GetJsonString and then deserialized
                    // to the requested type.
                    String objJSon = GetJsonString(obj);
                    return JsonConvert.DeserializeObject(objJSon, type);
                }
            }
            if (typeof(DataTable) == type) {
                String objJSon =  obj.ToString();
                // A single Map is wrapped in a one-element list so the JSON is an array and
                // becomes a one-row table.
                if (strTypeName == "Map")
                {
                    List<Map> objLT = new List<Map>();
                    objLT.Add((Map)obj);
                    objJSon = GetJsonString(objLT);
                }
                else if (strTypeName == type.Name)
                {
                    // A DataTable asked for as a DataTable is returned as is.
                    return obj;
                }
                // Any other source's ToString() must be a JSON array of row objects.
                return JsonConvert.DeserializeObject<DataTable>(objJSon);
            }
            if (typeof(List<Map>) == type)
            {
                String tmpStr = "";
                if (obj.GetType().Name == "DataTable")
                {
                    // Json.NET writes a DataTable as an array of row objects, which matches the
                    // List<Map> shape.
                    tmpStr = JsonConvert.SerializeObject(obj);
                }
                else
                {
                    tmpStr = obj.ToString();
                }
                // Non-table sources must already be JSON array text.
                return JsonConvert.DeserializeObject<List<Map>>(tmpStr);
            }
            else if (typeof(Map) == obj.GetType())
            {
                // Map sources go through GetJsonString so nested Maps serialize as JSON objects.
                return JsonConvert.DeserializeObject(GetJsonString(obj), type);
            }
            else
            {
                // Any other source's ToString() is parsed as JSON into the requested type.
                return JsonConvert.DeserializeObject(obj.ToString(), type);
            }
            
        }
        /// <summary>
        /// 把对象转换成Json格式的字符串
        /// </summary>
        /// <param name="obj">数据</param>
        /// <returns></returns>
        public static String GetJsonString(object obj) {
            // Short type names choose the branch, as in ObjectToMap.
            string objType = obj.GetType().Name;
            String re = "";
            switch (objType)
            {
                case "List`1":
                    try {
                        // The cast throws for lists of anything other than Map, which the catch
                        // below handles.
                        List<Map> lt = (List<Map>)obj;
                        StringBuilder sb = new StringBuilder();
                        IEnumerator<Map> objIE = lt.GetEnumerator();
                        while (objIE.MoveNext())
                        {
                            String tmpStr = JsonConvert.SerializeObject(RecursionMapToDictionary(objIE.Current));
                            sb.Append(tmpStr).Append(',');
                        }
                        // Row objects are joined with commas inside brackets, so an empty list
                        // gives "[]".
                        re = string.Format("[{0}]", sb.ToString().TrimEnd(new char[] { ',' }));

                    }
                    catch (Exception) {
                        // Non-Map lists fall back to Json.NET's plain serialization.
                        re = JsonConvert.SerializeObject(obj);
                    }
                    break;
                // SortMap is handled exactly like Map.
                case "SortMap":
                case "Map":
                    re = JsonConvert.SerializeObject(RecursionMapToDictionary((Map)obj));
                    break;
                // Strings are returned unchanged and assumed to be JSON already.
                case "String":
                    re = obj.ToString();
                    break;
                // Anything else is serialized by Json.NET directly.
                default:
                    re = JsonConvert.SerializeObject(obj);
                    break;
            }
            return re;
        }
        /// <summary>
        /// map格式数据如果内置套数据,把它转换成dictionary类型,最里层是object类型数据-非Map类型
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        private static IDictionary<string, object> RecursionMapToDictionary(Map map)
        {
            // Builds a new Map and returns its dictionary, so the caller's map is not changed.
            Map result = new Map();
            IEnumerator<String> objIE = map.getKeys();
            while (objIE.MoveNext())
            {
                string tmpKey = objIE.Current;
                object tmpObj = map.get(tmpKey);
                String tmpObjType = null;
                // A null value gets an empty type name and falls to the default branch, keeping
                // the null.
                if (tmpObj == null) tmpObjType = "";
                else tmpObjType = tmpObj.GetType().Name;
                switch (tmpObjType)
                {
                    case "List`1":
                        // Only List<Map> values are expanded; lists of strings, numbers and other
                        // types are kept as they are.
                        if (!(tmpObj is List<Map>)) { result.put(tmpKey, tmpObj); break; } //字符串、数字等列表原样序列化
                        // Each nested Map in the list becomes a JSON object inside a JArray.
                        JArray valueList = new JArray();
                        IEnumerator<Map> objIEList = ((List<Map>)tmpObj).GetEnumerator();
                        while (objIEList.MoveNext())
                        {
                            Map tmpMap = objIEList.Current;
                            valueList.Add(JToken.FromObject(RecursionMapToDictionary(tmpMap)));
                        }
                        result.put(tmpKey, valueList);
                        break;         
                    // Nested maps are converted recursively, so any depth serializes as nested
                    // objects.
                    case "SortMap":
                    case "Map":
                        Map tmpM = (Map)map.get(tmpKey);
                        result.put(tmpKey, RecursionMapToDictionary(tmpM));
                        break;
                    default:
                        result.put(tmpKey, tmpObj);
                        break;
                }
            }
            // getMap supplies the dictionary Json.NET serializes.
            return result.getMap();
        }
        #endregion
        #region 连接管理
        /// <summary>
        /// 自动判断获取连接配置信息
        /// </summary>
        /// <returns></returns>
        public static Map getConnect()
        {
            String path = ConfigurationManager.AppSettings["strSysDBPath"];
            // With no strSysDBPath setting, DBConfig.xml in the application base directory is
            // used.
            if (string.IsNullOrEmpty(path)) path = string.Format("{0}DBConfig.xml", AppDomain.CurrentDomain.BaseDirectory);
            // Entries are read from the config/connects node.
            return getConnect("connects", path);
        }
        public static Map getConnect(String key, string strFileName)
        {
            // The cache key depends only on key, so once entries for a key are cached, later calls
            // with another file name still return them.
            string cacheKey = key + "ConnectConfig"; Map tmpConnectionStringMap = (Map)CacheInfo.getCache(cacheKey);
            if (tmpConnectionStringMap == null)
            {
                tmpConnectionStringMap = new Map();
                XmlDocument doc = new XmlDocument();
                // Setting XmlResolver to null stops the document from fetching external DTDs or
                // entities while loading.
                doc.XmlResolver = null;
                doc.Load(strFileName);
                // The path is config/{key}; if that node is absent, SelectSingleNode returns null.
                XmlNodeList xmlnodelist = doc.SelectSingleNode(string.Format("config/{0}", key)).ChildNodes;
                foreach (XmlNode xn in xmlnodelist)
                {
                    // Comment and text nodes have null Attributes and are skipped, so only
                    // elements become entries.
                    if (xn.Attributes == null) continue;
                    {
                        // Each element must carry id and connection attributes.
                        string tmpID = xn.Attributes["id"].Value;
                        string tmpConnection = xn.Attributes["connection"].Value.ToString();
                        bool decode = false;
                        // decode is parsed with Convert.ToBoolean, so only "true" or "false" (any
                        // case) are accepted.
                        if (xn.Attributes["decode"] != null) decode = System.Convert.ToBoolean(xn.Attributes["decode"].Value);
                        // Encoded connection strings are passed through SecurityEncrypt.Decrypt
                        // before storing.
                        if (decode) tmpConnection = SecurityEncrypt.Decrypt(tmpConnection);
                        Map innerMap = new Map();
                        innerMap.put("id", tmpID); innerMap.put("con", tmpConnection);
                        // A default="true" entry is also stored under the key "default", so
                        // callers can fetch it without knowing its id.
                        if (xn.Attributes["default"] != null && System.Convert.ToBoolean(xn.Attributes["default"].Value))
                            tmpConnectionStringMap.put("default", innerMap);
                        // Each entry is a Map holding "id" and "con".
                        tmpConnectionStringMap.put(tmpID, innerMap);
                    }
                }
                // The built Map is cached, so the file is only read again if CacheInfo no longer
                // holds it.
                CacheInfo.setCache(cacheKey, tmpConnectionStringMap);
            }
            return tmpConnectionStringMap;

        }
        #endregion
        #region Common
        /// <summary>
        /// 把map转换成一个具体实体的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="map"></param>
        /// <returns></returns>
        public static T MapConvertToModel<T>(Map map) where T : new()
        { //创建实例
            // T must have a public parameterless constructor, as the constraint requires.
            T model = new T();
            IEnumerator<String> objmapIE = map.getKeys();

            // Each public property is filled from the first map key that equals its name ignoring
            // case, e.g. key "userid" fills property UserId.
            IEnumerator objIE = typeof(T).GetProperties().GetEnumerator();
            while (objIE.MoveNext())
            {
                PropertyInfo property = (PropertyInfo)objIE.Current;
                string PropName = property.Name;//获取属性名字  
                // The key enumerator is scanned from the start for each property, so the cost is
                // properties times keys.
                while (objmapIE.MoveNext()) {
                    
                    string mapKey = objmapIE.Current;
                    if (mapKey.ToLower() == PropName.ToLower())
                    {//找到相应的属性  
                        //对正true,则获取它的值,赋给实体对象  
                        //获取属性的类型
                        PropertyInfo propInfo = model.GetType().GetProperty(PropName);
                        // The property type is looked up so the map value can be converted to it.
                        Type t = propInfo.PropertyType;
                        //获取的Map参数的值
                        object tmpV = map.get(mapKey);
                        //如果是泛型情况如Nullable<int>根据后台先要进行判断
                        if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                        {
                            // Nullable<T> properties take the underlying type, since
                            // Convert.ChangeType cannot target Nullable directly.
                            NullableConverter nullableConverter = new NullableConverter(t);
                            t = nullableConverter.UnderlyingType;
                        }
                        // A null map value leaves the property at its default value.
                        if (tmpV != null)
                        {
                            //进行类型转换
                            object propV = Convert.ChangeType(tmpV, t);
                            //获赋值
                            model.GetType().GetProperty(PropName).SetValue(model, propV, null); 
                        }
                        // Only the first matching key is used for a property.
                        break;
                    }
                    
                }
                // The key enumerator is rewound so the next property searches all keys again.
                objmapIE.Reset();
            }
            return model;
        }
        /// <summary>
        /// 数据压缩
        /// </summary>
        /// <param name="inputBytes"></param>
        /// <returns></returns>
        public static byte[] tbCompressData(byte[] inputBytes)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                // leaveOpen is true so outStream can still be read after the gzip stream closes.
                using (GZipStream objStream = new GZipStream(outStream, CompressionMode.Compress, true))
                {
                    objStream.Write(inputBytes, 0, inputBytes.Length);
                    // Closing writes the final gzip block and footer; reading the buffer before
                    // this would give incomplete data.
                    objStream.Close();
                    return outStream.ToArray();
                }
            }
        }
        /// <summary>
        /// 数据解压过程
        /// </summary> 
        /// <param name="inputBytes"></param>
        /// <returns></returns>
        public static byte[] tbDecompressData(byte[] inputBytes)
        {
            using (MemoryStream objInMemoryStream = new MemoryStream(inputBytes))
            {
                using (MemoryStream objOutMemoryStream = new MemoryStream())
                {
                    // leaveOpen is false, so disposing the gzip stream also disposes the input
                    // stream.
                    using (GZipStream objStream = new GZipStream(objInMemoryStream, CompressionMode.Decompress, false))
                    {
                        // Copies every decompressed byte; invalid gzip input makes this throw.
                        objStream.CopyTo(objOutMemoryStream);
                        objStream.Close(); return objOutMemoryStream.ToArray();
                    }
                }
            }
        }

        #endregion
    }
}
