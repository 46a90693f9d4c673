namespace OBDAVIO.MyridasInstaller.V10.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7.8.0")]
        public string AllowUpgradeFrom {
            get {
                return ((string)(this["AllowUpgradeFrom"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InternalDirectorySource {
            get {
                return ((string)(this["InternalDirectorySource"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/20" +
            "01/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>1,T" +
            "emplate Selling</string>\r\n  <string>4,Call Scheduling</string>\r\n  <string>5,Load" +
            " Planning</string>\r\n  <string>7,Item Life Cycle</string>\r\n  <string>8,Additional" +
            " Charges</string>\r\n  <string>11,Catchweights</string>\r\n  <string>12,U Of M Manag" +
            "ement</string>\r\n  <string>13,Smart List Integration</string>\r\n  <string>14,Item" +
            " Manager</string>\r\n  <string>15,Catalog Based Sales</string>\r\n  <string>16,Inter" +
            " Site Transfers</string>\r\n  <string>17,Returns Management</string>\r\n  <string>18" +
            ",ReOrder Level Management</string>\r\n  <string>19,Linked Item Selling</string>\r\n  " +
            "<string>20,Extended Pricing Integration</string>\r\n  <string>21,Duty Processing</str" +
            "ing>\r\n  <string>22,Document Merge,24</string>\r\n  <string>23,Sales Retrospective Di" +
            "scounts</string>\r\n  <string>24,Consolidated Invoicing,22</string>\r\n  <string>25,V" +
            "endor Pricing</string>\r\n  <string>26,Price Negotiation</string>\r\n  <string>27,Rese" +
            "rved Stock</string>\r\n  <string>28,Data TakeOns</string>\r\n  <string>29,Ext. Pricing" +
            " Enhancements</string>\r\n  <string>30,Distribution Enhancements</string>\r\n  <strin" +
            "g>31,Sales Pattern Analysis</string>\r\n  <string>32,Purch Retrospective Discounts</s" +
            "tring>\r\n  <string>33,Trade Counter</string>\r\n  <string>34,Sales Analysis History</" +
            "string>\r\n  <string>35,En Primeur/Paid Reserves,27</string>\r\n  <string>36,Financia" +
            "l Enhancements</string>\r\n  <string>37,Forward and Scheduled Orders</string>\r\n  <str" +
            "ing>38,Sales Navigator</string>\r\n  <string>39,Adv. Inventory Replenishment,25</stri" +
            "ng>\r\n  <string>40,SOP Email Integration</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Modules {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Modules"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10.0.1")]
        public string Version {
            get {
                return ((string)(this["Version"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("600")]
        public int SQLCommandTimeoutSeconds {
            get {
                return ((int)(this["SQLCommandTimeoutSeconds"]));
            }
        }
    }
}
