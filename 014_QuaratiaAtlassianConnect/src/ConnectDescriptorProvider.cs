/*
 * Supplies the fixed Jira descriptor as one static instance returned by every call. It declares
 * two web panels, one issue content entry, a configure page and a dialog, each pointing at a route
 * under /jira. The panels and the issue content share one display rule: the user must be logged
 * in, and either enabled in the QuaratiaJiraAppSettings app property is not true, or its
 * enabledProjects list contains the current project key. ConnectClient writes this property. When
 * it is missing, GetAppSettings stores enabled false with an empty list, which leaves every entry
 * visible in all projects.
 */
using Quaratia.Atlassian.Connect.Models;
using System.Collections.Generic;

namespace Quaratia.Atlassian.Connect
{
    public class ConnectDescriptorProvider : IConnectDescriptorProvider
    {
        /// <summary>
        /// No baseUrl, lifecycle or key is set here; the accessor fills them in on this same object
        /// each time it is read.
        /// </summary>
        private static readonly ConnectDescriptor _connectDescriptor = new ConnectDescriptor
        {
                name = "Quaratia for Jira",
                description = "Planning and prototyping for modern digital projects",
                vendor = new Vendor
                {
                    name = "Quaratia",
                    url = "https://www.vendor.example/"
                },
                authentication = new Authentication
                {
                    type = "jwt"
                },
                links = new Links
                {
                    self = "quaratia",
                    homepage = "https://www.vendor.example",
                    documentation = "https://docs.vendor.example"
                },
                scopes = new string [] {"READ", "WRITE", "DELETE", "ACT_AS_USER"},
                apiMigrations = new ApiMigrations
                {
                    gdpr = true,
                    contextQsh = true,
                    signedInstall = true
                },
                modules = new Modules()
                {
                    webPanels = new WebPanels[]
                    {
                        new WebPanels{
                            // The first panel sits in the issue view's left context and loads
                            // /jira/index with oldUI=true in a frame 120px high, with weight 250.
                            key = "quaratia-jira-web-panel",
                            location = "atl.jira.view.issue.left.context",
                            name = new Value{ value = "Quaratia" },
                            layout = new Layout{
                                width = "100%",
                                height = "120px"
                            },
                            weight = 250,
                            url = "/jira/index?oldUI=true",
                            cacheable = true,
                            conditions = new Models.Condition[]
                            {
                                new Condition{
                                    // All top-level conditions must hold: this one requires a
                                    // logged-in user, and the next one is the or-group on the app
                                    // settings.
                                    condition = "user_is_logged_in"
                                },
                                new Condition{
                                    or = new Condition [] {
                                        new Condition
                                        {
                                            // Because the equality is inverted, this branch holds
                                            // whenever enabled is not the string "true". With
                                            // enabled true and enabledProjects ["ABC"], an issue
                                            // in ABC passes through the second branch, while an
                                            // issue in XYZ fails both branches and is hidden. With
                                            // enabled false, every project passes through this
                                            // branch.
                                            condition = "entity_property_equal_to",
                                            invert = true,
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabled",
                                                value = "true"
                                            }
                                        },
                                        new Condition
                                        {
                                            condition = "entity_property_contains_context",
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabledProjects",
                                                contextParameter = "project.key"
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new WebPanels
                        {
                            key = "quaratia-jira-board-panel",
                            location = "atl.gh.issue.details.tab",
                            name = new Value{ value = "Quaratia" },
                            layout = new Layout{
                                width = "100%",
                                height = "120px"
                            },
                            weight = 250,
                            url = "/jira/index?oldUI=true",
                            cacheable = true,
                            conditions = new Condition[]
                            {
                                new Condition{
                                    // The second panel, in the board's issue details tab, repeats
                                    // the first panel's layout, url and conditions. A change to
                                    // the display rule must be made in all three copies.
                                    condition = "user_is_logged_in"
                                },
                                new Condition{
                                    or = new Condition [] {
                                        new Condition
                                        {
                                            // This is the same enabled/enabledProjects or-group as
                                            // above, reading the same app property keys.
                                            condition = "entity_property_equal_to",
                                            invert = true,
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabled",
                                                value = "true"
                                            }
                                        },
                                        new Condition
                                        {
                                            condition = "entity_property_contains_context",
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabledProjects",
                                                contextParameter = "project.key"
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    jiraIssueContents = new JiraIssueContent[]
                    {
                        new JiraIssueContent
                        {
                            // The issue content entry loads /jira/index without oldUI in a
                            // web_panel target. Its key is the suffix of the issue property that
                            // ConnectClient.HideIssueContent deletes: addonKey followed by
                            // "_quaratia-jira-issue-content".
                            icon = new Icon{
                                width = 24,
                                height = 24,
                                url = "https://docs.vendor.example/img/rpicon.png"
                            },
                            target = new Target
                            {
                                type = "web_panel",
                                url = "/jira/index"
                            },
                            tooltip = new Tooltip
                            {
                                value = "Attach Quaratia Cloud link"
                            },
                            name = new Value {
                                value = "Quaratia Cloud link"
                            },
                            key = "quaratia-jira-issue-content",
                            cacheable = true,
                            conditions = new Condition[]
                            {
                                new Condition{
                                    // This is the third copy of the display rule, identical to the
                                    // one on the web panels.
                                    condition = "user_is_logged_in"
                                },
                                new Condition{
                                    or = new Condition [] {
                                        new Condition
                                        {
                                            // objectName picks the field inside the app property,
                                            // and propertyKey must stay equal to the property name
                                            // that ConnectClient reads and writes.
                                            condition = "entity_property_equal_to",
                                            invert = true,
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabled",
                                                value = "true"
                                            }
                                        },
                                        new Condition
                                        {
                                            condition = "entity_property_contains_context",
                                            @params = new Params
                                            {
                                                entity = "addon",
                                                propertyKey = "QuaratiaJiraAppSettings",
                                                objectName = "enabledProjects",
                                                contextParameter = "project.key"
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    configurePage = new ConfigurePage
                    {
                        url = "/jira/configure",
                        name = new Value
                        {
                            value = "Quaratia for Jira Configuration"
                        },
                        key = "configure",
                        cacheable = true
                    },
                    dialogs = new List<Dialog>
                    {
                        new Dialog
                        {
                            // The dialog opens /jira/dialog at maximum size; it and the configure
                            // page at /jira/configure carry no display conditions.
                            key = "quaratia-jira-dialog",
                            url = "/jira/dialog",
                            options = new DialogOptions
                            {
                                size = DialogOptionsSize.Maximum
                            },
                            cacheable = true
                        }
                    }
                }
            };

        /// <summary>
        /// Returns the shared static instance rather than a copy, so changes a caller makes are
        /// visible to every later call.
        /// </summary>
        public ConnectDescriptor GetConnectDescriptor()
        {
            return _connectDescriptor;
        }
    }
}
