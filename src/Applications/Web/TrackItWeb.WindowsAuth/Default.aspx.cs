using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace TrackIt.Application.Web.TrackItWeb.WindowsAuth
{
    public partial class _Default : System.Web.UI.Page
    {
    }
}
