/*
 * Routes named data queries and grid saves to the Dao classes, hands JSON requests to the socket
 * request handler, and calls methods and properties by reflection. For reflection, createInstance
 * resolves a type from an assembly file or from the assemblies already loaded, and ExecMethod then
 * scans that type's public overloads with the wanted name and exact argument count. ExecMethod
 * binds each parameter by name, or else to the first unused argument whose value fits the type,
 * and invokes the first overload that binds completely. A missing class, a missing overload or an
 * exception inside the call comes back as an error Map from setLog.writeMapError rather than as a
 * thrown exception. The property helpers walk the base-type chain and convert values to the
 * property's type, and the extension methods delegate to valueControler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace pub
{
    /// <summary>
    /// 公共入口：按方法取数、反射调用、属性读写及转换扩展
    /// </summary>
    public static class pub
    {
        /// <summary>
        /// A new Dao is built for each call. Note that the Dao overload takes the parameter map
        /// first and the method name second.
        /// </summary>
        public static object getDataTableByMethod(string strMethod, Map param)
        {
            return new global::pub.Dao.Dao().getDataTableByMethod(param, strMethod);
        }

        public static object getDataSetByMethod(string strMethod, Map param)
        {
            return new global::pub.Dao.Dao().getDataSetByMethod(param, strMethod);
        }

        /// <summary>
        /// json请求 {uid | strMethod, param}，与 socket 请求同样处理
        /// </summary>
        public static Map getHtml5DataByJsonString(string json)
        {
            return global::pub.DranelorSocket.SocketCommon.Instance.SocketAjaxRequest(valueControler.ObjectToMap(json));
        }

        public static object tbSaveGridVouch(string tblName, DataTable dt)
        {
            // The caller's DataTable is renamed in place, so it still carries tblName after the
            // save returns.
            dt.TableName = tblName;
            return new global::pub.Dao.DaoGridVocher().tbSave(dt, tblName);
        }

        /// <summary>
        /// 创建类实例，strFile 为空时在已加载的程序集中查找
        /// </summary>
        public static object createInstance(string strFile, string strClass)
        {
            // With no file, every loaded assembly is asked for the type and the first hit wins, so
            // strClass must be the full namespace-qualified name, such as "pub.Tests.PubTarget".
            // An assembly that is not yet loaded is never found this way.
            Type type = string.IsNullOrEmpty(strFile)
                ? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(strClass)).FirstOrDefault(t => t != null)
                : Assembly.LoadFrom(strFile).GetType(strClass);
            // An unknown class yields an error Map rather than null, so callers get back an object
            // of either kind.
            if (type == null) return setLog.writeMapError(string.Format("找不到类{0}", strClass));
            // Activator.CreateInstance needs a public parameterless constructor and throws without
            // one.
            return Activator.CreateInstance(type);
        }

        public static object invokeMethodByFileName(string strFile, string strClass, string strMethod, Map map)
        {
            // The whole map is wrapped under the single key "map", so only a one-parameter
            // overload can match. It binds by the name "map" or by the type Map. A null map means
            // zero arguments, so only a parameterless overload can match.
            return ExecMethod(createInstance(strFile, strClass), strMethod, map == null ? null : new Map { { "map", map } });
        }

        public static object ExecMethod(string strNameSpace, string strClassName, string strMethod, Map map)
        {
            // The namespace and class are joined with a dot and looked up only in loaded
            // assemblies.
            return ExecMethod(createInstance("", strNameSpace + "." + strClassName), strMethod, map == null ? null : new Map { { "map", map } });
        }

        /// <summary>
        /// 调用对象的公共方法：参数按名称对应，否则按类型取未用的参数值
        /// </summary>
        public static object ExecMethod(object obj, string strMethod, Map args)
        {
            // The overload must take exactly this many parameters; optional parameters with
            // defaults are not filled in. With null args the count is 0, so only parameterless
            // methods pass the check and args is never read.
            int intCount = args == null ? 0 : args.Count;
            // GetMethods returns public static and instance methods, inherited ones included, and
            // the name compare is case-sensitive.
            foreach (MethodInfo method in obj.GetType().GetMethods().Where(m => m.Name == strMethod))
            {
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length != intCount) continue;
                object[] values = new object[ps.Length];
                // Keys that are already bound go here, so one argument never fills two parameters.
                List<string> used = new List<string>();
                bool bBind = true;
                for (int i = 0; i < ps.Length && bBind; i++)
                {
                    // The parameter's own name wins when that key is unused and bFit accepts its
                    // value. Otherwise the first unused non-null value of a matching type is
                    // taken, with no numeric widening. Example: join(string strA, int intB) with
                    // {intB:1, x:"a"} gives strA←x and intB←1. With intB 1.5, a double is not an
                    // int, no key fits, and the overload is skipped.
                    string key = args.containKey(ps[i].Name) && !used.Contains(ps[i].Name) && bFit(ps[i].ParameterType, args[ps[i].Name])
                        ? ps[i].Name
                        : args.Keys.FirstOrDefault(k => !used.Contains(k) && args[k] != null && ps[i].ParameterType.IsInstanceOfType(args[k]));
                    if (key == null) bBind = false;
                    else { used.Add(key); values[i] = args[key]; }
                }
                // A partly bound overload is dropped, and the search moves on to the next one with
                // the same name.
                if (!bBind) continue;
                try
                {
                    // Static methods are invoked with a null target.
                    return method.Invoke(method.IsStatic ? null : obj, values);
                }
                catch (Exception e)
                {
                    // Invoke wraps the target's exception in a TargetInvocationException, so the
                    // inner one is logged when present. Once an overload has been invoked, its
                    // failure is returned and no other overload is tried.
                    return setLog.writeMapError("方法执行错误", (e.InnerException ?? e).ToString());
                }
            }
            // Reached when no overload has the right count or binds every parameter.
            return setLog.writeMapError(string.Format("找不到方法{0}", strMethod));
        }

        private static bool bFit(Type type, object value)
        {
            // Null fits only reference types. Nullable<T> is a value type, so a null never binds
            // to an int? parameter here, and the type fallback also skips null values.
            return value == null ? !type.IsValueType : type.IsInstanceOfType(value);
        }

        private static PropertyInfo getProperty(Type type, string strName)
        {
            // DeclaredOnly makes each level answer only for its own properties, so the
            // most-derived declaration wins and a property hidden with new does not raise an
            // ambiguous match.
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(strName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            // getAttribute and setAttribute use this result directly, so the property name must
            // exist on the object.
            return null;
        }

        public static object getAttribute(object obj, string strName)
        {
            // GetValue ignores the target for static properties, which getProperty also returns.
            return getProperty(obj.GetType(), strName).GetValue(obj, null);
        }

        public static void setAttribute(object obj, string strName, object value)
        {
            PropertyInfo p = getProperty(obj.GetType(), strName);
            // Nullable wrappers are unwrapped, so "7" is converted to int and assigned to an int?
            // property.
            Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            // A value is converted only when it is not already of the target type. Enums go
            // through Enum.Parse, which accepts a member name or a numeric string. Everything else
            // goes through Convert.ChangeType, which parses strings with the current culture and
            // throws if that fails.
            if (value != null && !type.IsInstanceOfType(value))
                value = type.IsEnum ? Enum.Parse(type, value.ToString()) : Convert.ChangeType(value, type);
            p.SetValue(obj, value, null);
        }

        /// <summary>
        /// These extensions are on object and so appear on every type; each only forwards to
        /// valueControler.
        /// </summary>
        public static Map ObjectToMap(this object obj)
        {
            return valueControler.ObjectToMap(obj);
        }

        public static List<Map> objectToListMap(this object obj)
        {
            return valueControler.objectToListMap(obj);
        }

        public static DataTable objectToDataTable(this object obj)
        {
            return valueControler.objectToDataTable(obj);
        }
    }
}
