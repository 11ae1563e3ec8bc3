namespace Cloud.Common.Contracts.Storage
{
    /// <summary>
    /// The id of a volume image in the repository, in its string form.
    /// </summary>
    public class VolumeImageId
    {
        private readonly string _value;

        private VolumeImageId(string value)
        {
            _value = value;
        }

        public static VolumeImageId FromString(string value)
        {
            return new VolumeImageId(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
