/*
 * Declares two Json.NET attributes. One marks a class or interface for serialization as a JSON
 * array and can allow null items. The other marks the constructor the serializer should use.
 */
using System;

namespace Newtonsoft.Json
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonArrayAttribute : JsonContainerAttribute
    {
        private bool _allowNullItems;

        public bool AllowNullItems
        {
            get { return _allowNullItems; }
            set { _allowNullItems = value; }
        }

        public JsonArrayAttribute()
        {
        }

        public JsonArrayAttribute(bool allowNullItems)
        {
            _allowNullItems = allowNullItems;
        }

        /// <summary>
        /// The id is handed to the JsonContainerAttribute base, and AllowNullItems keeps its
        /// default of false.
        /// </summary>
        public JsonArrayAttribute(string id)
            : base(id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : Attribute
    {
        public JsonConstructorAttribute()
        {
        }
    }
}
