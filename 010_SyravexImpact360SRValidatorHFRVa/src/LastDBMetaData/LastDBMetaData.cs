namespace Syravex.Impact360.SRValidator.HFRValidationPlugin.LastDBMetaData
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/ComponentProperties.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://tempuri.org/ComponentProperties.xsd", IsNullable=false)]
    public partial class ComponentProperties {
        
        private ComponentPropertiesComponentPropertiesTable[] itemsField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ComponentPropertiesTable")]
        public ComponentPropertiesComponentPropertiesTable[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/ComponentProperties.xsd")]
    public partial class ComponentPropertiesComponentPropertiesTable {
        
        private string idField;
        
        private string componentNameField;
        
        private string propertyNameField;
        
        private string propertyTypeField;
        
        private string propertyValueField;
        
        private string propertySectionField;
        
        /// <remarks/>
        public string ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        public string ComponentName {
            get {
                return this.componentNameField;
            }
            set {
                this.componentNameField = value;
            }
        }
        
        /// <remarks/>
        public string PropertyName {
            get {
                return this.propertyNameField;
            }
            set {
                this.propertyNameField = value;
            }
        }
        
        /// <remarks/>
        public string PropertyType {
            get {
                return this.propertyTypeField;
            }
            set {
                this.propertyTypeField = value;
            }
        }
        
        /// <remarks/>
        public string PropertyValue {
            get {
                return this.propertyValueField;
            }
            set {
                this.propertyValueField = value;
            }
        }
        
        /// <remarks/>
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
