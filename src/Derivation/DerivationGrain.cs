/*
 * Maintains a MongoDB read model of created techno objects and templates, storing each item's
 * display name, grain type, template kind and parent template. The creation, update and deletion
 * event methods funnel into three shared handlers that insert, replace or delete documents. Query
 * methods list every document, filter by text, or find objects derived from a given template.
 * OnActivateAsync sets the collection handle and rejects any key other than Guid.Empty, so every
 * call goes through one grain instance.
 */
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Derivation;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using Orleans;
using System.Text.RegularExpressions;

namespace Telvalor.Techno.Derivation
{
    public class DerivationGrain : Grain, IDerivationGrain, IWarmer
    {
        public const string DerivationReadModelCollectionName = "DerivationReadModel";
        
        private readonly IMongoDatabase _database;
        
        /// <summary>
        /// Assigned in OnActivateAsync; every method relies on activation having run first.
        /// </summary>
        private IMongoCollection<DerivationDetailsDocument> _documents = null!;

        public DerivationGrain(IMongoDatabase database)
        {
            _database = database;
        }

        public async Task OnTechnoObjectCreated(
            string name, string displayName, string grainType,
            string? parentTemplateName)
        {
            // Techno objects record their parent template name and no kind; templates record a
            // kind and no parent.
            var document = new DerivationDetailsDocument
            {
                Name = name,
                DisplayName = displayName,
                Type = grainType,
                TemplateName = parentTemplateName
            };

            await HandleGrainCreate(document);
        }

        public async Task OnTemplateCreated(
            string name, string displayName, 
            string grainType, string kind)
        {
            var document = new DerivationDetailsDocument
            {
                Name = name,
                DisplayName = displayName,
                Type = grainType,
                Kind = kind
            };

            await HandleGrainCreate(document);
        }

        public async Task OnTechnoObjectUpdated(string name, string newDisplayName)
        {
            await HandleGrainUpdate(name, newDisplayName);
        }

        public async Task OnTemplateUpdated(string name, string newDisplayName)
        {
            await HandleGrainUpdate(name, newDisplayName);            
        }

        public async Task OnTechnoObjectDeleted(string name)
        {
            await HandleGrainDelete(name);
        }

        public async Task OnTemplateDeleted(string name)
        {
            await HandleGrainDelete(name);
        }

        public async Task<IReadOnlyList<DerivationItemDetails>> GetDetails
            (string? filterText = null)
        {
            // Null or empty text returns every document. Otherwise the text is a case-insensitive
            // regex matched against name and display name.
            return string.IsNullOrEmpty(filterText)
                ? await GetDetailsCore()
                : await GetDetailsCoreFiltered(filterText);
        }

        public async Task<IReadOnlyList<DerivationItemDetails>> GetDerivedByTemplateName
            (string templateName)
        {
            var filter = Builders<DerivationDetailsDocument>.Filter
                .Eq(x => x.TemplateName, templateName);
            
            // Matches documents whose TemplateName equals the given name exactly. When nothing
            // matches, a shared empty array is returned instead of a mapped list.
            var documents = await _documents.Find(filter)
                .ToListAsync();

            if (documents.Count == 0)
                return Array.Empty<DerivationItemDetails>();

            return documents.Select(details => details.Map()).ToArray();
        }

        #region Get details

        private async Task<IReadOnlyList<DerivationItemDetails>> GetDetailsCore()
        {
            var documents = await _documents.Aggregate().ToListAsync();

            return documents.Select(details => details.Map()).ToArray();
        }

        private async Task<IReadOnlyList<DerivationItemDetails>> 
            GetDetailsCoreFiltered(string filterText)
        {
            // The text is used as a regex pattern without escaping, so '.' or '*' act as
            // operators; for example, 'pump.1' also matches 'pumpX1'.
            var bsonRegEx = new BsonRegularExpression(
                new Regex(filterText, RegexOptions.IgnoreCase));
            
            var nameFilter = Builders<DerivationDetailsDocument>.Filter
                .Regex(x => x.Name, bsonRegEx);
            
            var displayNameFilter = Builders<DerivationDetailsDocument>.Filter
                .Regex(x => x.DisplayName, bsonRegEx);
            
            var filter = Builders<DerivationDetailsDocument>.Filter
                .Or(nameFilter, displayNameFilter);
            
            var documents = await _documents.Find(filter).ToListAsync();
            
            if (documents.Count == 0)
                return Array.Empty<DerivationItemDetails>();

            // Collects the parent templates of the matched items so they are returned even when
            // their own names don't match the text.
            var templateNames = documents
                .Where(x => !string.IsNullOrEmpty(x.TemplateName))
                .Select(x => x.TemplateName!)
                .ToArray();
            
            var childrenFilter = Builders<DerivationDetailsDocument>.Filter
                .In(x => x.Name, templateNames);
            
            var childrenDocuments = await _documents.Find(childrenFilter).ToListAsync();

            // Matches come first, then parents, and DistinctBy keeps the first item for each name.
            // Example: text 'p1' matches object 'P1' with template 'T', giving P1 then T; a
            // template found both ways appears once.
            return documents.Select(details => details.Map())
                .Concat(childrenDocuments.Select(details => details.Map()))
                .DistinctBy(x => x.Name)
                .ToArray();
        }

        #endregion

        #region Grain event handlers
        
        private async Task HandleGrainCreate(DerivationDetailsDocument document)
        {
            await _documents.InsertOneAsync(document);
        }
        
        private async Task HandleGrainUpdate(string grainName, string newDisplayName)
        {
            // Loads the first document with that name; an unknown name is ignored without error.
            var document = await (await _documents.FindAsync(x => x.Name == grainName))
                .FirstOrDefaultAsync();
            
            if (document is null)
                return;

            document.DisplayName = newDisplayName;
            
            // Replaces the document by name with the loaded copy, in which only DisplayName has
            // changed.
            await _documents.ReplaceOneAsync(x => x.Name == grainName, document);
        }
        
        private async Task HandleGrainDelete(string name)
        {
            // Removes at most one document with that name.
            await _documents.DeleteOneAsync(x => x.Name == name);
        }
        
        #endregion
        
        public override Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // Any key other than Guid.Empty fails activation.
            if (this.GetPrimaryKey() != Guid.Empty)
                throw new InvalidOperationException(
                    $"{nameof(DerivationGrain)} must be activated with Guid.Empty id");
            
            _documents = _database.GetCollection<DerivationDetailsDocument>(
                DerivationReadModelCollectionName);
            
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Warming only triggers activation, which opens the collection handle.
        /// </summary>
        public Task Warm() => Task.CompletedTask;
    }
}
