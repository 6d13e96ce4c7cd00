/*
 * Builds Windows Forms controls at runtime by reflection from descriptor maps, wires their event
 * handlers and attaches them to a form or to a named parent control inside it. Controls are cached
 * per form instance, keyed by uidButton, so repeated calls with the same key reuse one control
 * object. The lookup helpers find controls by Name anywhere in a form's control tree. They then
 * use the form's Tag, a Map from control name to property name, to read a value, copy it to
 * another property, or invoke a method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace pub
{
    public class winControl
    {
        /// <summary>
        /// Loaded once when the type initializes; every type lookup here prefixes
        /// "System.Windows.Forms." to a short name.
        /// </summary>
        private static Assembly assembly = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        //每个窗体各自缓存控件,窗体被回收后随之释放
        private static ConditionalWeakTable<object, Hashtable> formCtrl = new ConditionalWeakTable<object, Hashtable>();

        /// <summary>
        /// Reads a public static field of a Forms type by name, e.g. ("DockStyle", "Fill") yields
        /// DockStyle.Fill; for a static field the instance argument to GetValue is ignored.
        /// </summary>
        public static object getWinField(string strname,string strvalue)
        {
            Type ty = assembly.GetType("System.Windows.Forms." + strname);
            return ty.GetField(strvalue).GetValue(ty);
        }

        /// <summary>
        /// The cm descriptor supplies the type name (strName), cache key (uidButton), up to two
        /// event/method pairs and an optional uidParent; property supplies values set on the
        /// control.
        /// </summary>
        public static object initWinControl(Map cm,object form,Map property)
        {
            bool bSel = Convert.ToBoolean(cm.get("bSel"));
            string strName = (cm.get("strName")).ToString();
            string name=(property.get("Name")).ToString();
            string uidButton = (cm.get("uidButton")).ToString();
            object control = null;
            // A new form gets an empty table here on first use; the control is only instantiated
            // when its uidButton is not yet cached.
            Hashtable ctrl = formCtrl.GetValue(form, f => new Hashtable());
            if (!ctrl.ContainsKey(uidButton))
            {
                ctrl.Add(uidButton, Activator.CreateInstance(assembly.GetType("System.Windows.Forms." + strName)));
            }

            control = ctrl[uidButton];
        
            // Properties are applied before parenting, so values such as Name are in place when
            // the control joins the tree.
            initProperty(control, property);

            string strEvent = Convert.ToString(cm.get("strEvent"));
            if (strEvent != "")
            {
                string strNameSpace = Convert.ToString(cm.get("strNameSpace"));
                string strMethod = Convert.ToString(cm.get("strMethod"));
                object obj = null;
                if (strNameSpace != "")
                {
                    obj= pub.createInstance("", strNameSpace);                   
                }
                else
                {
                    obj = form;
                }
                // The target is an instance built from strNameSpace, or the form itself. The
                // public method named must fit EventHandler's (object, EventArgs) signature or
                // CreateDelegate throws.
                Delegate handler= Delegate.CreateDelegate(typeof(System.EventHandler), obj, obj.GetType().GetMethod(strMethod));
                control.GetType().GetEvent(strEvent).AddEventHandler(control, handler);
            }

            string strEvent1 = Convert.ToString(cm.get("strEvent1"));
            if (strEvent1 != "")
            {
                // The second event reuses the same strNameSpace as the first but takes its method
                // from strMethod1.
                string strNameSpace = Convert.ToString(cm.get("strNameSpace"));
                string strMethod = Convert.ToString(cm.get("strMethod1"));
                object obj = null;
                if (strNameSpace != "")
                {
                    obj =pub.createInstance("", strNameSpace);
                }
                else
                {
                    obj = form;
                }
                Delegate handler = Delegate.CreateDelegate(typeof(System.EventHandler), obj, obj.GetType().GetMethod(strMethod));
                control.GetType().GetEvent(strEvent1).AddEventHandler(control, handler);
            }
            // The control is passed to Add as the single argument under the key "control".
            Map m = new Map();
            m.put("control", control);
            string uidParent = Convert.ToString(cm.get("uidParent"));
            // With no parent uid the control goes straight into the form's own Controls.
            if (uidParent == "")
            {
                pub.ExecMethod(pub.getAttribute(form, "Controls"), "Add", m);
            }
            else
            {
                // findControl returns a Map when no control matches, so that type marks a missing
                // parent.
                object oParent = findControl(uidParent, form);
                if (oParent.GetType().Name == "Map")
                {
                    throw new Exception("找不到对应控件");
                }
                string type;
                type = oParent.GetType().Name;
              // A ToolStrip keeps its children in Items rather than Controls.
              object oChildren= pub.getAttribute(oParent, type == "ToolStrip" ? "Items" : "Controls");
                pub.ExecMethod(oChildren, "Add", m);
                // Each item added to a ToolStrip is followed by a separator cached under uidButton
                // plus "toolStripSeparator", e.g. "btn1toolStripSeparator", so later calls reuse
                // it.
                if(type == "ToolStrip")
                {
                    type = "Items";
                    string strName2 = "toolStripSeparator";
                    object control2;
                    if (!ctrl.ContainsKey(uidButton+strName2))
                    {
                        ctrl.Add(uidButton + strName2, Activator.CreateInstance(assembly.GetType("System.Windows.Forms.ToolStripSeparator")));
                    }
                    control2= ctrl[uidButton + strName2];
                    m.Clear();
                    m.put("control", control2);
                    pub.ExecMethod(oChildren, "Add", m);
                }
            }
           
            return control;
        }

        /// <summary>
        /// 遍历窗体找到具体控件
        /// </summary>
        public static object findControl(string strName,object ofrom)
        {
            // Calls Controls.Find(name, true), which also searches nested children, and then takes
            // element 0 of the resulting array as the match.
            object obj= pub.getAttribute(ofrom, "Controls");
            Map m = new Map();
            m.put("string", strName);
            m.put("bool",true);
            object oNames = pub.ExecMethod(obj, "Find",m);
            if (oNames.GetType().Name == "Map")
            {
                Map m2 = new Map();
                m2.put("string", strName);
                m2.put("bool", true);
                oNames = pub.ExecMethod(obj, "Find", m2);
                // The Map is handed back unchanged so callers can test its type for "not found".
                if (oNames.GetType().Name == "Map") return oNames;
            }
            Map m1 = new Map();
            m1.put("index", 0);
            oNames = pub.ExecMethod(oNames, "GetValue",m1);
            return oNames;
        }

        /// <summary>
        /// Each key is treated as a property name, e.g. {"Text":"OK","Width":80} sets Text and
        /// Width; a null or empty map leaves the control untouched.
        /// </summary>
        public static void initProperty(object control, Map property)
        {
            if (property != null && property.Count > 0)
            {               

                IEnumerator<string> keys = property.getKeys();
                while(keys.MoveNext())
                {
                    string s = keys.Current;
                    pub.setAttribute(control, s, property.get(s));
                }
            }
        }


        /// <summary>
        /// 获取控件的值
        /// </summary>
        public static object getControlValue(string strName, object obj)
        {
            // The form's Tag must hold a Map from control name to property name, e.g.
            // {"txtName":"Text"} makes this return txtName's Text.
            Map tag=(Map)pub.getAttribute(obj, "Tag");
            if (tag.containKey(strName))
            {
                obj = findControl(strName, obj);
            }
            else
            {
                obj = findControl(strName, obj);
            }
            string strProperty= Convert.ToString(tag.get(strName));
            return pub.getAttribute(obj, strProperty);
        }

        /// <summary>
        /// 设置控件的某一属性值
        /// </summary>
        public static void setAttributes(string aName, string strAttribute, object obj)
        {
            // Copies one property of the control into another: with Tag {"txt":"Text"} and
            // strAttribute "AccessibleName", txt's Text value is written to its AccessibleName.
            string strProperty = Convert.ToString(((Map)pub.getAttribute(obj, "Tag")).get(aName));
            obj = findControl(aName, obj);
            object value = pub.getAttribute(obj, strProperty);
            pub.setAttribute(obj, strAttribute, value);
        }

        /// <summary>
        /// 执行某个方法
        /// </summary>
        public static object runMethod(string aName, string strMethod, object obj, Map map)
        {
            obj = findControl(aName, obj);
            // Without parameters the method is invoked with no arguments; otherwise the whole map
            // is passed as one argument under "param".
            if (map == null || map.Count == 0)
                return pub.ExecMethod(obj, strMethod, null);
            Map m = new Map();
            m.put("param", map);
            return pub.ExecMethod(obj, strMethod, m);
        }

    }
}
