/*
 * Implements INotifyPropertyChanged by keeping subscribers in two delegate fields, picked per
 * handler, so only handlers fit for serialization sit in the field that serialization keeps. The
 * entity setters call OnPropertyChanged, which invokes both lists in turn.
 */
using System;
using System.ComponentModel;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Excluded from field serialization; holds every handler that fails the test in the event
        /// accessors.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler _nonSerializableHandlers;
        private PropertyChangedEventHandler _serializableHandlers;

        /// <summary> Notify event-subscribers: This property has changed </summary>
        protected virtual void PropertyHasChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary> Notify event-subscribers: This property has changed </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Non-serializable handlers run before serializable ones; each field is checked
            // because it stays null until a handler joins it.
            if (_nonSerializableHandlers != null)
                _nonSerializableHandlers(this, new PropertyChangedEventArgs(propertyName));
            if (_serializableHandlers != null)
                _serializableHandlers(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // A handler goes to the serialized list only when its method is public and either
                // static or declared on a serializable type; all others go to the non-serialized
                // list.
                if (value.Method.IsPublic &&
                    (value.Method.DeclaringType.IsSerializable || value.Method.IsStatic))
                    _serializableHandlers += value;
                else
                    _nonSerializableHandlers += value;
            }
            remove
            {
                // Uses the same test as add, so a handler is removed from the list it was added
                // to.
                if (value.Method.IsPublic &&
                    (value.Method.DeclaringType.IsSerializable || value.Method.IsStatic))
                    _serializableHandlers -= value;
                else
                    _nonSerializableHandlers -= value;
            }
        }
    }
}
