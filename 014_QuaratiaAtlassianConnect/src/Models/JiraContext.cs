/*
 * Models the Jira context carried in a token body and a paged project list, as plain classes read
 * by Newtonsoft.Json. Property names match the JSON names. JiraContext nests Jira, which holds the
 * current issue (with its type) and the project.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// API model that represents a Jira Context
    /// </summary>
    public class JiraContext
    {
        public Jira jira { get; set; }
    }

    public class Issuetype
    {
        public string id { get; set; }
    }

    public class Issue
    {
        public Issuetype issuetype { get; set; }

        public string key { get; set; }
        public string id { get; set; }
    }

    public class Jira
    {
        public Issue issue { get; set; }

        public Project project { get; set; }
    }

    public class Project
    {
        public string id { get; set; }

        public string key { get; set; }

        public string name { get; set; }
    }

    /// <summary>
    /// Holds one page of results: the paging fields sit alongside the projects in values.
    /// </summary>
    public class ProjectsPaginated
    {
        public string self { get; set; }

        public string nextPage { get; set; }

        public int maxResults { get; set; }

        public int startAt { get; set; }

        public int total { get; set; }

        public bool isLast { get; set; }

        public List<Project> values { get; set; }
    }
}
