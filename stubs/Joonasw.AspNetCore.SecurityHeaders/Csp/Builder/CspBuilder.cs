// Stands in for the CSP builder of the Joonasw.AspNetCore.SecurityHeaders package, which is not
// served here. Each directive collects its sources in call order; the header lists the directives
// that have any source, as "directive src src; directive src".
using System.Collections.Generic;
using System.Linq;

namespace Joonasw.AspNetCore.SecurityHeaders.Csp.Builder
{
    public class CspBuilder
    {
        private readonly List<CspDirectiveBuilder> _Directives = new List<CspDirectiveBuilder>();

        public CspSourceBuilder ByDefaultAllow { get; }
        public CspSourceBuilder AllowScripts { get; }
        public CspSourceBuilder AllowStyles { get; }
        public CspSourceBuilder AllowImages { get; }
        public CspSourceBuilder AllowFonts { get; }
        public CspConnectionBuilder AllowConnections { get; }
        public CspSourceBuilder AllowFrames { get; }
        public CspSourceBuilder AllowBaseUri { get; }
        public CspSourceBuilder AllowPlugins { get; }
        /// <summary>Who may frame this page (frame-ancestors).</summary>
        public CspSourceBuilder AllowFraming { get; }

        public CspBuilder()
        {
            ByDefaultAllow = Add(new CspSourceBuilder("default-src"));
            AllowScripts = Add(new CspSourceBuilder("script-src"));
            AllowStyles = Add(new CspSourceBuilder("style-src"));
            AllowImages = Add(new CspSourceBuilder("img-src"));
            AllowFonts = Add(new CspSourceBuilder("font-src"));
            AllowConnections = Add(new CspConnectionBuilder("connect-src"));
            AllowFrames = Add(new CspSourceBuilder("frame-src"));
            AllowBaseUri = Add(new CspSourceBuilder("base-uri"));
            AllowPlugins = Add(new CspSourceBuilder("object-src"));
            AllowFraming = Add(new CspSourceBuilder("frame-ancestors"));
        }

        private T Add<T>(T directive) where T : CspDirectiveBuilder
        {
            _Directives.Add(directive);
            return directive;
        }

        internal bool NeedsNonce => _Directives.Any(d => d.UsesNonce);

        internal string BuildHeaderValue(string nonce)
        {
            return string.Join("; ", _Directives.Select(d => d.Build(nonce)).Where(d => d != null));
        }
    }

    public abstract class CspDirectiveBuilder
    {
        private readonly string _Name;
        private readonly List<string> _Sources = new List<string>();
        private bool _None;

        internal bool UsesNonce { get; private set; }

        protected CspDirectiveBuilder(string name)
        {
            _Name = name;
        }

        protected void AddSource(string source)
        {
            _None = false;
            if (!_Sources.Contains(source))
            {
                _Sources.Add(source);
            }
        }

        protected void SetNone()
        {
            _Sources.Clear();
            UsesNonce = false;
            _None = true;
        }

        protected void SetNonce()
        {
            _None = false;
            UsesNonce = true;
        }

        internal string Build(string nonce)
        {
            if (_None)
            {
                return _Name + " 'none'";
            }
            var sources = UsesNonce ? _Sources.Append($"'nonce-{nonce}'") : _Sources;
            return sources.Any() ? _Name + " " + string.Join(" ", sources) : null;
        }
    }

    public class CspSourceBuilder : CspDirectiveBuilder
    {
        internal CspSourceBuilder(string name) : base(name) { }

        public CspSourceBuilder FromSelf() { AddSource("'self'"); return this; }
        public CspSourceBuilder From(string source) { AddSource(source); return this; }
        public CspSourceBuilder FromAnywhere() { AddSource("*"); return this; }
        public CspSourceBuilder FromNowhere() { SetNone(); return this; }
        public CspSourceBuilder DataScheme() { AddSource("data:"); return this; }
        public CspSourceBuilder AllowUnsafeInline() { AddSource("'unsafe-inline'"); return this; }
        public CspSourceBuilder WithStrictDynamic() { AddSource("'strict-dynamic'"); return this; }
        public CspSourceBuilder AddNonce() { SetNonce(); return this; }
    }

    public class CspConnectionBuilder : CspDirectiveBuilder
    {
        internal CspConnectionBuilder(string name) : base(name) { }

        public CspConnectionBuilder ToSelf() { AddSource("'self'"); return this; }
        public CspConnectionBuilder To(string source) { AddSource(source); return this; }
        public CspConnectionBuilder ToAnywhere() { AddSource("*"); return this; }
    }
}
