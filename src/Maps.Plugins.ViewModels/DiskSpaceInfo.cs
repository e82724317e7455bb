/*
 * Immutable value holding a space needed, a space available and a total space needed figure,
 * compared by value over all three fields.
 */
namespace Maps.Plugins.ViewModels
{
    public struct DiskSpaceInfo
    {
        private readonly long spaceNeeded;
        private readonly long spaceAvailable;
        private readonly long totalSpaceNeeded;

        public DiskSpaceInfo(long spaceNeeded, long spaceAvailable, long totalSpaceNeeded)
        {
            this.spaceNeeded = spaceNeeded;
            this.spaceAvailable = spaceAvailable;
            this.totalSpaceNeeded = totalSpaceNeeded;
        }

        public long SpaceNeeded { get { return this.spaceNeeded; } }
        public long SpaceAvailable { get { return this.spaceAvailable; } }
        public long TotalSpaceNeeded { get { return this.totalSpaceNeeded; } }

        /// <summary>
        /// Compares only SpaceNeeded with SpaceAvailable, ignoring TotalSpaceNeeded; for example
        /// 500 needed and 400 available gives true, and equal values give false.
        /// </summary>
        public bool NotEnoughSpace
        {
            get { return this.spaceNeeded > this.spaceAvailable; }
        }

        public override bool Equals(object obj)
        {
            if (obj is DiskSpaceInfo info)
            {
                return this.spaceNeeded == info.spaceNeeded &&
                    this.spaceAvailable == info.spaceAvailable &&
                    this.totalSpaceNeeded == info.totalSpaceNeeded;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Mixes the default struct hash with the low 32 bits of totalSpaceNeeded.
            return base.GetHashCode() ^ (int)this.totalSpaceNeeded;
        }

        /// <summary>
        /// Both operators delegate to Equals, so they agree with it field by field.
        /// </summary>
        public static bool operator ==(DiskSpaceInfo left, DiskSpaceInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DiskSpaceInfo left, DiskSpaceInfo right)
        {
            return !left.Equals(right);
        }
    }
}
