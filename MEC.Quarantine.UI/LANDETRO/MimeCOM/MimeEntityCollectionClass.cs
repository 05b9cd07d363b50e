namespace LANDETRO.MimeCOM
{
    using System.Collections.Generic;

    /// <summary>
    /// The parts of a multipart, in their order.
    /// </summary>
    public class MimeEntityCollectionClass
    {
        private readonly List<IMimeEntity> items = new List<IMimeEntity>();

        public int Length => items.Count;

        public IMimeEntity this[int index] => items[index];

        internal void Add(IMimeEntity entity)
        {
            items.Add(entity);
        }
    }
}
