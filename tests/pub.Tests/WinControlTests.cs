/*
 * Tests winControl, which builds WinForms controls on a form from two Maps. The first gives the
 * control type (strName), the name of the parent control (uidParent) and event bindings; the
 * second gives property values such as Name, Text, Height and Dock. strEvent/strMethod bind an
 * event to a method of the form, while strEvent1/strMethod1 bind one to a method of the class
 * named by strNameSpace. The tests then look controls up by name, run their methods through
 * runMethod, and read or copy values through the name-to-property Map kept in the form's Tag. The
 * three small classes are the targets these bindings and calls reach.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace pub.Tests
{
    /// <summary>
    /// Target of strMethod btnSave_Click. The count is per instance, so two forms are counted
    /// separately.
    /// </summary>
    public class WinTestForm : Form
    {
        public int intClicks;
        public void btnSave_Click(object sender, EventArgs e) { intClicks++; }
    }

    // strNameSpace 指向的类：由 pub.createInstance 新建，故计数放在静态字段
    public class WinClickHandler
    {
        public static int intClicks;
        public void onClick(object sender, EventArgs e) { intClicks++; }
    }

    /// <summary>
    /// Target of runMethod with a Map argument: sets Text from the Map and returns intCount.
    /// </summary>
    public class WinMapPanel : Panel
    {
        public object loadData(Map param) { Text = Convert.ToString(param.get("Text")); return param.get("intCount"); }
    }

    public class WinControlTests
    {
        /// <summary>
        /// Builds the control Map. strEvent1 and strMethod1 are empty, so the second binding stays
        /// off unless set, as for btnOk.
        /// </summary>
        private static Map cm(string strName, string uid, string strParent, string strEvent, string strNameSpace, string strMethod)
        {
            return new Map { { "strName", strName }, { "uidButton", uid }, { "uidParent", strParent },
                { "strEvent", strEvent }, { "strNameSpace", strNameSpace }, { "strMethod", strMethod }, { "strEvent1", "" }, { "strMethod1", "" } };
        }

        [Fact]
        public void initWinControl_builds_controls_on_a_form()
        {
            WinTestForm form = new WinTestForm();
            form.Show();
            // Property values given as strings ("31", "Bottom") end up as an int Height and a
            // DockStyle, as the next check shows.
            Button btnSave = (Button)winControl.initWinControl(cm("Button", "wtSave", "", "Click", "", "btnSave_Click"), form,
                new Map { { "Name", "btnSave" }, { "Text", "保存" }, { "Height", "31" }, { "Dock", "Bottom" } });
            Assert.Same(form, btnSave.Parent);
            Assert.Equal(new object[] { "保存", 31, DockStyle.Bottom }, new object[] { btnSave.Text, btnSave.Height, btnSave.Dock });

            Panel pnl = (Panel)winControl.initWinControl(cm("Panel", "wtPanel", "", "", "", ""), form, new Map { { "Name", "pnlMain" } });
            // The parent is found by its Name pnlMain. The Click binding comes from
            // strEvent1/strMethod1 on WinClickHandler.
            Map cmOk = cm("Button", "wtOk", "pnlMain", "", "pub.Tests.WinClickHandler", "");
            cmOk.put("strEvent1", "Click");
            cmOk.put("strMethod1", "onClick");
            Button btnOk = (Button)winControl.initWinControl(cmOk, form, new Map { { "Name", "btnOk" } });
            Assert.Same(pnl, btnOk.Parent);

            ToolStrip ts = (ToolStrip)winControl.initWinControl(cm("ToolStrip", "wtBar", "", "", "", ""), form, new Map { { "Name", "tsMain" } });
            // Adding a ToolStripButton also appends a separator after it, so the strip holds two
            // items.
            ToolStripButton tsb = (ToolStripButton)winControl.initWinControl(cm("ToolStripButton", "wtNew", "tsMain", "", "", ""), form,
                new Map { { "Name", "tsbNew" }, { "Text", "新增" } });
            Assert.Equal(2, ts.Items.Count);
            Assert.Same(tsb, ts.Items[0]);
            Assert.IsType<ToolStripSeparator>(ts.Items[1]);

            Assert.Same(btnSave, winControl.findControl("btnSave", form));
            Assert.Same(btnOk, winControl.findControl("btnOk", form));
            // 父控件嵌套：GroupBox 中的 Panel；找不到父控件时报错
            winControl.initWinControl(cm("GroupBox", "wtGbx", "", "", "", ""), form, new Map { { "Name", "gbxMain" } });
            Panel pnlIn = (Panel)winControl.initWinControl(cm("Panel", "wtIn", "gbxMain", "", "", ""), form, new Map { { "Name", "pnlIn" } });
            Label lbl = (Label)winControl.initWinControl(cm("Label", "wtLbl", "pnlIn", "", "", ""), form, new Map { { "Name", "lblIn" } });
            Assert.Same(pnlIn, lbl.Parent);
            // A uidParent that matches no control throws a plain Exception with this message.
            Assert.Equal("找不到对应控件", Assert.Throws<Exception>(() =>
                winControl.initWinControl(cm("Label", "wtNone", "pnlNone", "", "", ""), form, new Map { { "Name", "lblNone" } })).Message);
            winControl.initProperty(btnSave, new Map { { "TabIndex", 7 } });
            Assert.Equal(7, btnSave.TabIndex);

            // runMethod 无参数：PerformClick 触发窗体方法；传 Map 时交给控件方法
            int intBefore = WinClickHandler.intClicks;
            // With a null argument, PerformClick runs btnSave_Click, which initWinControl bound to
            // Click.
            winControl.runMethod("btnSave", "PerformClick", form, null);
            // btnOk's Click reaches WinClickHandler.onClick, not the form.
            btnOk.PerformClick();
            Assert.Equal(1, form.intClicks);
            Assert.Equal(intBefore + 1, WinClickHandler.intClicks);
            WinMapPanel pnlData = new WinMapPanel { Name = "pnlData" };
            form.Controls.Add(pnlData);
            // With a Map argument the method is invoked with it, and its return value (intCount 3)
            // comes back.
            Assert.Equal(3, winControl.runMethod("pnlData", "loadData", form, new Map { { "Text", "abc" }, { "intCount", 3 } }));
            Assert.Equal("abc", pnlData.Text);

            // Resolves an enum member from the type name and field name.
            Assert.Equal(DockStyle.Fill, winControl.getWinField("DockStyle", "Fill"));

            // Tag 把控件名对应到属性名
            form.Tag = new Map { { "btnSave", "Text" } };
            Assert.Equal("保存", winControl.getControlValue("btnSave", form));
            // Copies the value found through Tag (btnSave's Text) into AccessibleName.
            winControl.setAttributes("btnSave", "AccessibleName", form);
            Assert.Equal("保存", btnSave.AccessibleName);
            form.Close();
        }

        [Fact]
        public void initWinControl_on_a_second_form_builds_its_own_control()
        {
            WinTestForm form1 = new WinTestForm(), form2 = new WinTestForm();
            form1.Show();
            form2.Show();
            // The same uidButton is used on two forms, and each call builds a separate button on
            // its own form.
            Button btn1 = (Button)winControl.initWinControl(cm("Button", "wtTwice", "", "Click", "", "btnSave_Click"), form1, new Map { { "Name", "btnTwice" } });
            Button btn2 = (Button)winControl.initWinControl(cm("Button", "wtTwice", "", "Click", "", "btnSave_Click"), form2, new Map { { "Name", "btnTwice" } });
            Assert.Same(form1, btn1.Parent);
            Assert.Same(form2, btn2.Parent);
            // Clicking the second button counts only on form2, so each button is bound to the
            // handler of its own form.
            btn2.PerformClick();
            Assert.Equal(new[] { 0, 1 }, new[] { form1.intClicks, form2.intClicks });
            form1.Close();
            form2.Close();
        }
    }
}
