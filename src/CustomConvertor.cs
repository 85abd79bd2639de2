using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;

namespace AVRCH341A
{
    /// <summary>
    /// CustomClass
    /// 
    /// Used to define a strongly-typed collection of name/value pairs and provide
    /// dynamic access to individual property metadata
    /// </summary>
    public class CustomClass : CollectionBase, ICustomTypeDescriptor
    {
        // === METHODS ===

        /// <summary>
        /// Add
        /// 
        /// Adds the property to the collection
        /// </summary>
        public void Add(CustomProperty Value)
        {
            // Names are not checked, so duplicates can be added; Remove then drops only the first
            // match.
            List.Add(Value);
        }

      

        /// <summary>
        /// Remove
        /// 
        /// If property exists in collection, removes
        /// </summary>
        public void Remove(string Name)
        {
            // look through all the items
            foreach (CustomProperty Item in this.List)
                if (Item.Name == Name)
                {
                    // found, so remove it
                    List.Remove(Item);
                    // Leaving the loop right after removing is required: continuing the foreach
                    // over a changed list would throw InvalidOperationException. A name that is
                    // not found is ignored.
                    return;
                }
        }

        /// <summary>
        /// this (indexer, default property)
        /// 
        /// Getter - Returns the custom property at the index passed in
        /// 
        /// Setter - Replaces the custom property at the index passed in
        /// </summary>
        public CustomProperty this[int index]
        {
            // Both accessors follow the underlying list, so an index outside 0..Count-1 throws
            // ArgumentOutOfRangeException.
            get { return (CustomProperty)List[index]; }
            set { List[index] = value; }
        }

        
       


        // === INTERFACES ===

        /// <summary>
        /// GetClassName
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public String GetClassName()
        {
            // Passing true makes TypeDescriptor skip this class's own ICustomTypeDescriptor
            // implementation; without it these calls would come back here and recurse without end.
            // The same applies to every forwarding method below.
            return TypeDescriptor.GetClassName(this, true);
        }

        /// <summary>
        /// GetAttributes
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        /// <summary>
        /// GetComponentName
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public String GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        /// <summary>
        /// GetConverter
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        /// <summary>
        /// GetDefaultEvent
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        /// <summary>
        /// GetDefaultProperty
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        /// <summary>
        /// GetEditor
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        /// <summary>
        /// GetEvents
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        /// <summary>
        /// GetEvents
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }



        /// <summary>
        /// GetProperties
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // collection of property descriptors
            PropertyDescriptor[] Properties = new PropertyDescriptor[this.Count];

            // convert each custom property to a descriptor
            for (int i = 0; i < this.Count; i++)
            {
                CustomProperty Item = this[i];
                // Descriptors are rebuilt on every call in collection order, so the grid sees
                // items added or removed since the last call; an empty collection yields no
                // properties. The attribute filter is passed through to each descriptor.
                Properties[i] = new CustomPropertyDescriptor(ref Item, attributes);
            }

            // return as a collection
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(Properties);
            return pdc;
        }

        /// <summary>
        /// GetProperties
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            // This overload returns the reflected members of the class itself, not the
            // CustomProperty entries; only the overload taking attributes exposes those.
            return TypeDescriptor.GetProperties(this, true);
        }

        /// <summary>
        /// GetPropertyOwner
        /// 
        /// Interface for ICustomTypeDescriptor
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every descriptor is owned by this collection, whatever property is asked for.
            return this;
        }
    }
    /// <summary>
    /// CustomProperty
    /// 
    /// Encapsulates the metadata about a dynamic property
    /// </summary>
    public class CustomProperty
    {
        // === MEMBERS ===

        // the name of a dynamic property
        private string sName = String.Empty;

        // description of the property
        private string sDescription = String.Empty;

        // a holder for the value
        private PacketValue objValue;

        // readonly property
        private bool bReadOnly;

        // visibility
        private bool bVisible = true;

        // editor attribute
        private System.Drawing.Design.UITypeEditor editor;

        // converter attribute
        private TypeConverter converter;


        // attributes
        private string category = String.Empty;

        // === METHODS ===

        /// <summary>
        /// New
        /// 
        /// Creates a new custom property object
        /// </summary>
        public CustomProperty(string sName, string category, string sDescription,
            PacketValue value, bool bReadOnly, bool bVisible,
            System.Drawing.Design.UITypeEditor editor,
            TypeConverter converter)
        {

            // Category and description are stored for the descriptor; value must not be null,
            // since Value reads through it on every access.
            this.sName = sName;
            this.objValue = value;
            this.bReadOnly = bReadOnly;
            this.bVisible = bVisible;
            this.editor = editor;
            this.converter = converter;
            this.category = category;
            this.sDescription = sDescription;
        }

        // === PROPERTIES ===

        /// <summary>
        /// Category
        /// 
        /// Gets category attribute
        /// </summary>
        public string Category
        {
            get { return category; }
        }

        /// <summary>
        /// Converter
        /// 
        /// Gets converter attribute
        /// </summary>
        public TypeConverter Converter
        {
            get { return this.converter; }
        }

        /// <summary>
        /// Editor
        /// 
        /// Gets editor attribute
        /// </summary>
        public object Editor
        {
            get { return this.editor; }
        }


        /// <summary>
        /// ReadOnly
        /// 
        /// Gets readonly attribute
        /// </summary>
        public bool ReadOnly
        {
            get { return this.bReadOnly; }
        }

        /// <summary>
        /// Description
        /// 
        /// Gets description attribute of property
        /// </summary>
        public string Description
        {
            get { return this.sDescription; }
        }

        /// <summary>
        /// Name
        /// 
        /// Gets the name of the property
        /// </summary>
        public string Name
        {
            get { return this.sName; }
        }

        /// <summary>
        /// Visible
        /// 
        /// Gets the visible attribute of property
        /// </summary>
        public bool Visible
        {
            get { return this.bVisible; }
        }

        /// <summary>
        /// Value
        /// 
        /// Gets/sets the value of the property
        /// </summary>
        public object Value
        {
            // Reads through to the settings on each get, so changes made elsewhere to that byte
            // show up here; the result is a boxed byte.
            get { return this.objValue.GetValue(); }
            // Anything that is not a byte is dropped by PacketValue without error.
            set { this.objValue.SetValue(value); }
        }
    }

    /// <summary>
    /// CustomPropertyDescriptor
    /// 
    /// Describes one CustomProperty to the property grid
    /// </summary>
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        // === MEMBERS ===

        // the property described
        private CustomProperty m_Property;

        // === METHODS ===

        /// <summary>
        /// New
        /// 
        /// Creates a descriptor for the property passed in
        /// </summary>
        public CustomPropertyDescriptor(ref CustomProperty myProperty, Attribute[] attrs)
            : base(myProperty.Name, attrs)
        {
            m_Property = myProperty;
        }

        // === PROPERTIES ===

        public override string Category
        {
            get { return m_Property.Category; }
        }

        public override string Description
        {
            get { return m_Property.Description; }
        }

        public override bool IsReadOnly
        {
            get { return m_Property.ReadOnly; }
        }

        public override bool IsBrowsable
        {
            get { return m_Property.Visible; }
        }

        public override TypeConverter Converter
        {
            get { return m_Property.Converter; }
        }

        public override Type ComponentType
        {
            get { return typeof(CustomClass); }
        }

        public override Type PropertyType
        {
            get { return m_Property.Value.GetType(); }
        }

        // === INTERFACES ===

        public override object GetEditor(Type editorBaseType)
        {
            return m_Property.Editor;
        }

        public override object GetValue(object component)
        {
            return m_Property.Value;
        }

        public override void SetValue(object component, object value)
        {
            m_Property.Value = value;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }

    // === STRUCTURES / CLASSES ===

    /// <summary>
    /// PacketValue
    /// 
    /// Gives access to one fuse/lock byte of the settings
    /// </summary>
    public class PacketValue
    {
        // === MEMBERS ===

        // stores the value
        private ICE_SETTINGS ic;
        /// <summary>
        /// Index into FuseLock; it is not checked here, only when the byte is read or written.
        /// </summary>
        private int iPos;

        /// <summary>
        /// New
        /// 
        /// Stores the settings and the position of the byte
        /// </summary>
        public PacketValue(ICE_SETTINGS ic,int iPos)
        {
            this.ic = ic;
            this.iPos = iPos;
        }

        public byte GetValue()
        {

            return ic.FuseLock[iPos];
        }

        public void SetValue(object value)
        {
            // Only a boxed byte is stored; a boxed int such as 3 or a string is ignored, and a
            // null value throws on GetType.
            if(value.GetType()== typeof(byte))
                ic.FuseLock[iPos] = (byte)value;
        }
    }
}
