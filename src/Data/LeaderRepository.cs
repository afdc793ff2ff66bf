/*
 * Reads and writes leader rows in the leaders table, falling back to the built-in DefaultLeaders
 * list when the table has no rows. Lookups by id or slug scan the full list, including disabled
 * leaders. An upsert keeps a stored image when the new one is null. Image bytes and their URL are
 * written together by SetImage, and ImageUrlOf reads the URL back only while bytes exist.
 */
using Dorvitix.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Data;

public sealed class LeaderRepository
{
    private readonly ContentDatabase _db;

    public LeaderRepository(ContentDatabase db) => _db = db;

    public IReadOnlyList<Leader> List(bool includeDisabled = false)
    {
        using var command = _db.Connection.CreateCommand();
        // Rows are ordered by sort_order, then by name. Without includeDisabled, only rows with
        // enabled = 1 are read.
        command.CommandText = includeDisabled
            ? "SELECT id, slug, name, menu_name, page_title, image, description, sort_order, enabled FROM leaders ORDER BY sort_order, name"
            : "SELECT id, slug, name, menu_name, page_title, image, description, sort_order, enabled FROM leaders WHERE enabled = 1 ORDER BY sort_order, name";
        using var reader = command.ExecuteReader();
        var list = new List<Leader>();
        while (reader.Read())
        {
            list.Add(Read(reader));
        }

        // اگر جدول خالی باشد فهرست پیش‌فرض برگردانده می‌شود.
        return list.Count > 0 ? list : DefaultLeaders.All.Where(l => includeDisabled || l.Enabled).ToList();
    }

    /// <summary>
    /// The whole list is loaded on each call. When the table is empty, the match is made among the
    /// defaults instead.
    /// </summary>
    public Leader? GetById(string id) => List(includeDisabled: true).FirstOrDefault(l => l.Id == id);

    public Leader? GetBySlug(string slug) => List(includeDisabled: true).FirstOrDefault(l => l.Slug == slug);

    public void Upsert(Leader leader)
    {
        using var command = _db.Connection.CreateCommand();
        // On an id conflict, every listed column is overwritten except image, which keeps its
        // stored value when the new one is null. image_url is never touched here.
        command.CommandText = """
INSERT INTO leaders (id, slug, name, menu_name, page_title, image, description, sort_order, enabled)
VALUES ($id, $slug, $name, $menu, $title, $image, $desc, $sort, $enabled)
ON CONFLICT(id) DO UPDATE SET
  slug = excluded.slug,
  name = excluded.name,
  menu_name = excluded.menu_name,
  page_title = excluded.page_title,
  image = COALESCE(excluded.image, leaders.image),
  description = excluded.description,
  sort_order = excluded.sort_order,
  enabled = excluded.enabled
""";
        command.Parameters.AddWithValue("$id", leader.Id);
        command.Parameters.AddWithValue("$slug", leader.Slug);
        command.Parameters.AddWithValue("$name", leader.Name);
        // Optional fields bind as SQL NULL when unset.
        command.Parameters.AddWithValue("$menu", (object?)leader.MenuName ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", (object?)leader.PageTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("$image", (object?)leader.Image ?? DBNull.Value);
        command.Parameters.AddWithValue("$desc", (object?)leader.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("$sort", leader.SortOrder);
        command.Parameters.AddWithValue("$enabled", leader.Enabled ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>نشانی تصویر یک زعیم، اگر تصویرش ذخیره شده باشد.</summary>
    public string? ImageUrlOf(string id)
    {
        using var command = _db.Connection.CreateCommand();
        command.CommandText = "SELECT image_url FROM leaders WHERE id = $id AND image IS NOT NULL";
        command.Parameters.AddWithValue("$id", id);
        // This returns null when the id is unknown, the image is null, or image_url is not a
        // string.
        return command.ExecuteScalar() as string;
    }

    public void SetImage(string id, byte[] image, string url)
    {
        using var command = _db.Connection.CreateCommand();
        // Bytes and URL are always set together. An unknown id updates nothing and raises no
        // error.
        command.CommandText = "UPDATE leaders SET image = $image, image_url = $url WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$image", image);
        command.Parameters.AddWithValue("$url", url);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each default is upserted, so existing rows with the same id are overwritten, keeping their
    /// stored image when the default has none.
    /// </summary>
    public void SeedDefaults()
    {
        foreach (var leader in DefaultLeaders.All)
        {
            Upsert(leader);
        }
    }

    /// <summary>
    /// Column indexes follow the SELECT order in List. A null menu name or page title falls back to
    /// the leader's name.
    /// </summary>
    private static Leader Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        Slug = reader.GetString(1),
        Name = reader.GetString(2),
        MenuName = reader.IsDBNull(3) ? reader.GetString(2) : reader.GetString(3),
        PageTitle = reader.IsDBNull(4) ? reader.GetString(2) : reader.GetString(4),
        Image = reader.IsDBNull(5) ? null : (byte[])reader.GetValue(5),
        Description = reader.IsDBNull(6) ? null : reader.GetString(6),
        SortOrder = reader.GetInt32(7),
        Enabled = reader.GetInt32(8) != 0
    };
}
