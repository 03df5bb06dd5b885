/*
 * Reads the archived item rows of one archival from the archiveditems table through SqlDataApi. On
 * request it also reads each item's archived field rows from archivedfields, and exposes
 * everything as read-only properties. GetItems builds every item first. Only afterwards, and only
 * when loadFields is true, it runs one LoadFields query per item, which fills Fields and collects
 * the item's distinct non-empty field languages into Languages. Without loadFields both lists stay
 * empty, but they are never null.
 */
using Sitecore.Data;
using Sitecore.Data.Archiving;
using Sitecore.Data.DataProviders.Sql;
using Sitecore.Text;
using System;
using System.Collections.Generic;

namespace Sitecore.ChangesTracker.Archiving {
  public class ArchivedItem {
    private Guid itemID;
    private String name;
    private Guid templateId;
    private Guid masterId;
    private Guid parentId;
    private DateTime created;
    private DateTime updated;
    private Guid archivalId;

    private List<ArchivedField> fields;
    private ListString languages;

    public static List<ArchivedItem> GetItems(Guid archivalId, SqlDataApi api, bool loadFields = false) {
      SqlStatement statement = new SqlStatement();

      // The reader positions 0 to 6 used below follow this column order, with itemId last at 6, so
      // reordering the columns here means renumbering the Get calls.
      statement.Select = "select {0}Name{1}, {0}TemplateId{1}, {0}masterId{1}, {0}parentId{1}, {0}created{1}, {0}updated{1}, {0}itemId{1}";
      statement.Where = "where {0}archivalid{1}={2}archivalid{3}";
      statement.From = "from {0}archiveditems{1}";
      statement.AddParameter("archivalid", archivalId);

      var items = new List<ArchivedItem>();
      using(var reader = api.CreateReader(statement.Sql, statement.GetParameters())) {
        while (reader.Read()){
          var item = new ArchivedItem();
          item.name = api.GetString(0, reader);
          item.templateId = api.GetGuid(1, reader);
          item.masterId = api.GetGuid(2, reader);
          item.parentId = api.GetGuid(3, reader);
          item.created = api.GetDateTime(4, reader);
          item.updated = api.GetDateTime(5, reader);
          
          item.itemID = api.GetGuid(6, reader);
          item.archivalId = archivalId;

          // init
          item.fields = new List<ArchivedField>();
          item.languages = new ListString();

          items.Add(item);
        }
      }

      // Fields are loaded only after the item reader is disposed, because each LoadFields opens
      // its own reader; three items cost three extra queries.
      if (loadFields) {
        foreach(var i in items) {
          i.LoadFields(api);

          foreach(var f in i.Fields) {
            // Each non-empty language is kept once, so fields in en, en and da give Languages en,
            // da, while fields with an empty language add nothing.
            if (!string.IsNullOrEmpty(f.Language) && !i.languages.Contains(f.Language)) {
              i.languages.Add(f.Language);
            }
          }
        }
      }

      return items;
    }

    /// <summary>
    /// Appends to the list that GetItems created, and GetItems calls it once per item; rows must
    /// match both this archival and this item ID.
    /// </summary>
    private void LoadFields(SqlDataApi api) {
      SqlStatement statement = new SqlStatement();
      statement.Select = "select  {0}sharingType{1}, {0}language{1}, {0}version{1}, {0}fieldId{1}, {0}value{1}, {0}created{1}, {0}updated{1}";
      statement.From = "from {0}archivedfields{1}";
      statement.Where = "where {0}archivalId{1}={2}archivalId{3} and {0}itemId{1}={2}itemId{3}";
      statement.AddParameters(new object[] { "archivalId", this.archivalId, "itemId", this.ItemId });

      using (var reader = api.CreateReader(statement.Sql, statement.GetParameters()))
      {
        while (reader.Read())
        {
          // Columns are read by position in the select order above, from sharingType at 0 to
          // updated at 6.
          var sharingType = api.GetString(0, reader);
          var language = api.GetString(1, reader);
          var version = api.GetInt(2, reader);
          var fieldId = api.GetGuid(3, reader);
          var value = api.GetString(4, reader);
          var created = api.GetDateTime(5, reader);
          var updated = api.GetDateTime(6, reader);

          fields.Add(new ArchivedField(archivalId, sharingType, ItemId, language, version, fieldId, value, created, updated));
        }
      }
    }

    public ListString Languages {
      get { return this.languages; }
    }

    public Guid ItemId {
      get { return this.itemID; }
    }

    public String Name {
      get { return this.name; }
    }

    public Guid TemplateId {
      get { return this.templateId; }
    }

    public Guid MasterId {
      get { return this.masterId; }
    }

    public Guid ParentId {
      get { return this.parentId; }
    }

    public DateTime Created {
      get { return this.created; }
    }

    public DateTime Updated {
      get { return this.updated; }
    }

    public Guid ArchivalId {
      get { return this.archivalId; }
    }

    public List<ArchivedField> Fields {
      get { return fields; }
    }
  }
}
