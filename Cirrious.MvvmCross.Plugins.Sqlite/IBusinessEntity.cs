namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    /// <summary>
    ///		Interface that should be implemented on all business entities used in the software platform.
    ///		Defines the ID field so each business entity has can be identified uniquely.
    /// </summary>
    public interface IBusinessEntity
    {
        /// <summary>
        ///		Gets or sets the ID associated that uniquely identifies this business entity.
        /// </summary>
        int ID { get; set; }
    }
}
