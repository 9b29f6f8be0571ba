/*
 * Exposes an indexer with no storage of its own: each read calls the getter callback and each
 * write calls the setter callback passed to the constructor, so the owner decides what keys mean.
 */
namespace FrameworkClasses.Containers
{
    public class DynamicIndexedProperty<TKey, TValue>
    {
        private readonly GetValueCallback<TKey, TValue> _getValueCallback;
        private readonly SetValueCallback<TKey, TValue> _setValueCallback;

        public TValue this[TKey index]
        {
            get { return this._getValueCallback(index); }
            set { this._setValueCallback(index, value); }
        }

        public DynamicIndexedProperty(GetValueCallback<TKey, TValue> getValueCallback, SetValueCallback<TKey, TValue> setValueCallback)
        {
            _getValueCallback = getValueCallback;
            _setValueCallback = setValueCallback;
        }
    }
}
