/*
 * Serves view and record icons. Two static lists shared by all requests hold the default icon for
 * each view and the icons uploaded for records. ViewIconCache fills or refreshes these lists
 * through Preload and Update, and lazily whenever the uploaded list is empty. The image actions
 * check those lists first and otherwise build a DisplayPic from the project through the request's
 * session. GetIconAction then turns the chosen picture into file bytes, a redirect to its path, or
 * a redirect to the built-in default icon. The query values "View" and "Type" select the view and
 * icon type for every lookup.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.IO;
using System.Web.Mvc;
using System.Web.Services;

namespace ServiceCensusCore.Controllers
{
    public class ViewIconController : Controller
    {
        /// <summary>
        /// The target of every failure path and of pictures that have no path.
        /// </summary>
        private string defaultIconPath = "/connect/theme/images/images/sliconrec.png";
        /// <summary>
        /// Static, so the cached icons last as long as the application. In this controller, access
        /// is guarded by locking this list, including reads of _uploadedIcons.
        /// </summary>
        static System.Collections.Generic.List<ViewDisplayPic> _defaultViewIcons = new System.Collections.Generic.List<ViewDisplayPic>();
        static System.Collections.Generic.List<ViewDisplayPic> _uploadedIcons = new System.Collections.Generic.List<ViewDisplayPic>();

        [HttpGet]
        public StandardResponse Preload()
        {
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "",
                Message = "See event log for more information."
            };

            try
            {
                // The cache works on the shared lists, so the preloaded icons are visible to later
                // requests.
                ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                cache.PreloadAllIcons();
                response.Result = true;
                response.Redirect = "";
                response.Message = "Icons have been preloaded";
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }

            return response;
        }

        [HttpGet]
        public StandardResponse Update(int project, int id)
        {
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "",
                Message = "See event log for more information."
            };

            try
            {
                ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                cache.Update(project, id);

                response.Result = true;
                response.Redirect = "";
                response.Message = "";
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }

            return response;
        }

        /// <summary>
        /// Cached only in the client browser, varying by the project value.
        /// </summary>
        [OutputCache(Duration = 7776000 /* (90 days*24 Hours * 60 min * 60 sec) */, VaryByParam = "project", Location = System.Web.UI.OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)]
        public ActionResult GetStaticImage(int project)
        {
            ActionResult actionResult;
            try
            {
                int viewID = GetViewID();
                int typeID = GetTypeID();

                MqCenCore.ViewDisplayPic viewDisplayPic;

                // Check in the global preloaded icons
                lock (_defaultViewIcons)
                {
                    // Preloaded defaults are used only for type 0; any other type goes to the
                    // project.
                    viewDisplayPic = typeID == 0 ? _defaultViewIcons.Find(x => x.ViewID == viewID) : null;
                }
                if (viewDisplayPic == null)
                {
                    MqEventLog.LogInformation("Getting view icon for " + viewID + " from DB", MqEventLog.EventLogLevel.Verbose);

                    MqCensusSessionCore sess = MqCenCore.WebSessionProxy.Get(Request);

                    VNProject proj = sess.Projects.Get(project);
                    proj.Open();

                    // Record ID 0 is passed. AltPath is tried first, and DefaultPath is used when
                    // AltPath gives an empty path.
                    DisplayPic displayPic = new DisplayPic(proj, 0, viewID, typeID, _defaultViewIcons);
                    viewDisplayPic = displayPic.AltPath();
                    if (viewDisplayPic.Path == "")
                    {
                        viewDisplayPic = displayPic.DefaultPath();
                    }

                    MqCenCore.WebSessionProxy.OnEndRequest(Request);
                }
                actionResult = GetIconAction(viewDisplayPic);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                actionResult = Redirect(defaultIconPath);
            }


            return actionResult;
        }

        [OutputCache(Duration = 7776000 /* (90 days*24 Hours * 60 min * 60 sec) */, VaryByParam = "id;project", Location = System.Web.UI.OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)]
        public ActionResult GetImage(int project, int id)
        {
            ActionResult actionResult;
            try
            {
                ViewDisplayPic viewDisplayPic;

                // An empty list triggers a full preload before the lookup.
                if (_uploadedIcons.Count == 0)
                {
                    ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                    cache.PreloadAllIcons();
                }

                // Check in the global preloaded icons for that record first
                lock (_defaultViewIcons)
                {
                    // Matches on project and record only; View and Type play no part in this
                    // lookup.
                    viewDisplayPic = _uploadedIcons.Find(x => (x.ProjectID == project) && (x.RecordID == id));
                }
                if (viewDisplayPic == null)
                {
                    viewDisplayPic = GetDisplayPic(project, id);
                }

                actionResult = GetIconAction(viewDisplayPic);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                actionResult = Redirect(defaultIconPath);
                // Closes the proxied session, since GetDisplayPic may have taken it from
                // WebSessionProxy before the failure.
                WebSessionProxy.Close(Request);
            }

            return actionResult;
        }

        [WebMethod(EnableSession = true)]
        public ActionResult GetImageNoCache(int project, int id)
        {
            ActionResult actionResult;
            try
            {
                MqCenCore.ViewDisplayPic viewDisplayPic = GetDisplayPic(project, id);
                actionResult = GetIconAction(viewDisplayPic);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                actionResult = Redirect(defaultIconPath);
                WebSessionProxy.Close(Request);
            }

            return actionResult;
        }

        /// <summary>
        /// Opens the project through the request's session and asks DisplayPic.Get for the picture
        /// matching the record, view and type, then ends the request. Exceptions propagate to the
        /// calling action.
        /// </summary>
        ViewDisplayPic GetDisplayPic(int project, int id)
        {
            MqCensusSessionCore sess = MqCenCore.WebSessionProxy.Get(Request);

            VNProject proj = sess.Projects.Get(project);
            proj.Open();

            int viewID = GetViewID();
            int typeID = GetTypeID();

            MqCenCore.DisplayPic displayPic = new DisplayPic(proj, id, viewID, typeID, _defaultViewIcons);
            MqCenCore.ViewDisplayPic viewDisplayPic = displayPic.Get();

            MqCenCore.WebSessionProxy.OnEndRequest(Request);

            return viewDisplayPic;
        }

        [HttpGet]
        public string GetIconRecs(int project)
        {
            string recsString = "";

            try
            {
                // Same lazy preload as GetImage.
                if (_uploadedIcons.Count == 0)
                {
                    ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                    cache.PreloadAllIcons();
                }

                if (_uploadedIcons.Count > 0)
                {
                    // There may be multiple entries of the same record if the icon is applied to various types, but we only need one for setting the value.
                    System.Collections.Generic.List<ViewDisplayPic> iconsForProject;
                    lock (_defaultViewIcons)
                    {
                        iconsForProject = _uploadedIcons.FindAll(x => x.ProjectID == project);
                    }
                    if (iconsForProject != null)
                    {
                        System.Collections.Generic.List<int> recIDs = new System.Collections.Generic.List<int>();

                        foreach (ViewDisplayPic icon in iconsForProject)
                        {
                            // Keeps the first-seen order; for example, records 5, 7, 5 give "5;7".
                            if (!recIDs.Exists(x => x == icon.RecordID))
                            {
                                recIDs.Add(icon.RecordID);
                            }
                        }

                        recsString = String.Join(";", recIDs);
                    }
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }

            return recsString;
        }

        int GetViewID()
        {
            return MqCenUtils.IfNullL(Request.QueryString.Get("View"));
        }

        int GetTypeID()
        {
            return MqCenUtils.IfNullL(Request.QueryString.Get("Type"));
        }

        /// <summary>
        /// Int_File paths are read from disk and returned with a generic image content type, and
        /// other nonempty paths become redirects. A null picture, an empty path or a read failure
        /// redirects to the default icon.
        /// </summary>
        ActionResult GetIconAction(ViewDisplayPic viewDisplayPic)
        {
            ActionResult actionResult = null;

            try
            {
                if (viewDisplayPic != null)
                {
                    if (viewDisplayPic.PathType == DisplayPic.PathType.Int_File)
                    {
                        var fileData = System.IO.File.ReadAllBytes(viewDisplayPic.Path);

                        actionResult = base.File(fileData, "image/*");
                    }
                    else if (viewDisplayPic.Path != "")
                    {
                        actionResult = Redirect(viewDisplayPic.Path);
                    }
                    else
                    {
                        actionResult = Redirect(defaultIconPath);
                    }
                }
                else
                {
                    actionResult = Redirect(defaultIconPath);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                actionResult = Redirect(defaultIconPath);
            }

            return actionResult;
        }
    }
}
