/*
 * Data entity pairing an application's numeric id with its name.
 */
using ServiceStack;

namespace ElreFen.ServiceModel.Data
{
    public class Application
    {
        public virtual int ApplicationId { get; set; }
        public virtual string Name { get; set; }
    }
}
