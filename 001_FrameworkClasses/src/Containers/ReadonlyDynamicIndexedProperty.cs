/*
 * Read-only variant of DynamicIndexedProperty: its indexer has only a getter, forwarding each key
 * to the callback passed to the constructor.
 */
namespace FrameworkClasses.Containers
{
    public class ReadonlyDynamicIndexedProperty<TKey, TValue>
    {
        private readonly GetValueCallback<TKey, TValue> _getValueCallback;

        public TValue this[TKey index]
        {
            get { return this._getValueCallback(index); }
        }

        public ReadonlyDynamicIndexedProperty(GetValueCallback<TKey, TValue> getValueCallback)
        {
            _getValueCallback = getValueCallback;
        }
    }
}
