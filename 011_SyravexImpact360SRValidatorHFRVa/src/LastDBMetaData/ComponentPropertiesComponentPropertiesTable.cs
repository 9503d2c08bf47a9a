namespace Syravex.Impact360.SRValidator.HFRValidationPlugin.LastDBMetaData {
    
    
    [System.Xml.Serialization.XmlType(AnonymousType=true, Namespace="http://tempuri.org/ComponentProperties.xsd")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ComponentPropertiesComponentPropertiesTable {
        
        private string idField;
        
        private string componentNameField;
        
        private string propertyNameField;
        
        private string propertyTypeField;
        
        private string propertyValueField;
        
        private string propertySectionField;
        
        public string ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        public string ComponentName {
            get {
                return this.componentNameField;
            }
            set {
                this.componentNameField = value;
            }
        }
        
        public string PropertyName {
            get {
                return this.propertyNameField;
            }
            set {
                this.propertyNameField = value;
            }
        }
        
        public string PropertyType {
            get {
                return this.propertyTypeField;
            }
            set {
                this.propertyTypeField = value;
            }
        }
        
        public string PropertyValue {
            get {
                return this.propertyValueField;
            }
            set {
                this.propertyValueField = value;
            }
        }
        
        public string PropertySection {
            get {
                return this.propertySectionField;
            }
            set {
                this.propertySectionField = value;
            }
        }
    }
}
