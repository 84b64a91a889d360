// A small working replacement for the native ElraLia exporter library (ModelExporterUI_Interop.dll),
// written from the calls that RALDEVANModelExporter makes: registered export files, one model per
// transaction (objects, meshes, grid lines, levels), each committed version written as text.
//
// Settings file: named by the environment variable ELRALIA_EXPORTER_SETTINGS, read by
// createModelExporter; key=value lines (# comments) standing for what the native dialogs would ask:
// output=<folder>, select=<name>|... (one line per round of selectExportFiles), visible=<name>|...,
// nolines=<name>|..., location=<int>, selection=1, properties=<cat>|..., guidmode=<int>, stop=<n>,
// signin=refused. A name is a full path or a file name; '*' in visible/nolines is every file.
// Output folder (default ./ElraLiaExports): <file name>.v<N>.txt per committed version, one
// TAB-separated record a line (text fields escape \ TAB newline as \\ \t \n), and exporter.log.
#include <algorithm>
#include <array>
#include <charconv>
#include <cmath>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <map>
#include <optional>
#include <set>
#include <string>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace fs = std::filesystem;
using std::string; using std::vector; using u16 = std::u16string;
using Mat = std::array<double, 16>; // column-major 4x4, points are column vectors

struct G { uint32_t a; uint16_t b, c; uint8_t d[8]; }; // System.Guid as laid out in memory
static bool operator<(const G& x, const G& y) { return std::memcmp(&x, &y, 16) < 0; }
static bool operator==(const G& x, const G& y) { return std::memcmp(&x, &y, 16) == 0; }
static bool none(const G& g) { return g == G{}; }

static const Mat I4{1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1};
struct V3 { double x = 0, y = 0, z = 0; };
struct Obj {
    u16 name; G parent{}, mesh{}, clonedFrom{}; vector<G> kids; int32_t srcInt = 0; string srcUid;
    Mat m = I4; bool hasColor = false; int32_t color[4]{};
    vector<std::pair<u16, u16>> tags; vector<std::array<u16, 3>> props;
};
struct Mesh {
    vector<V3> v, n; vector<std::array<int32_t, 3>> t, tn; vector<std::array<double, 6>> lines; bool exported = false;
};
struct Model {
    string file; G id{}; Mat site = I4; std::map<G, Obj> objs; std::map<G, Mesh> meshes; vector<G> objOrder, meshOrder;
    vector<std::pair<std::array<int32_t, 4>, u16>> colorNames; vector<std::pair<u16, std::array<double, 6>>> grid;
    vector<std::pair<u16, double>> levels;
};
using Params = vector<std::pair<u16, vector<u16>>>;
struct File { string path; G fp{}; string units; bool hasParams = false; Params params; };
struct Exporter {
    string host, version; fs::path output = "ElraLiaExports";
    bool hasSelect = false, hasProps = false, selection = false, refused = false, error = false;
    vector<vector<string>> rounds; vector<string> visible, nolines, props, setup;
    int32_t location = 0, guidMode = 0; long stop = -1, stopCalls = 0; size_t round = 0;
    vector<File> files; std::set<u16> cats; std::optional<Model> model; string lastFile;
};

static Exporter X;
static string libraryPath;
static u16 retName, retSel; // what a call returns stays alive until the next call of that function
static vector<G> retKids;
static Mat retMat, retSite;

// ---- text ----
static u16 toU16(const string& s) {
    u16 r;
    for (size_t i = 0; i < s.size();) {
        uint32_t c = (unsigned char)s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && i < s.size() && (s[i] & 0xC0) == 0x80; --more) c = c << 6 | (s[i++] & 0x3F);
        if (c >= 0x10000) r += {char16_t(0xD7C0 + (c >> 10)), char16_t(0xDC00 | (c & 0x3FF))};
        else r += char16_t(c);
    }
    return r;
}
static string toU8(const u16& s) {
    string r;
    for (size_t i = 0; i < s.size(); ++i) {
        uint32_t c = s[i];
        if (c >> 10 == 0x36 && i + 1 < s.size() && s[i + 1] >> 10 == 0x37) c = 0x10000 + ((c & 0x3FF) << 10) + (s[++i] & 0x3FF);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        r += char(more ? (0xFF80 >> more) | c >> (6 * more) : c); // lead byte 110xxxxx, 1110xxxx or 11110xxx
        while (more--) r += char(0x80 | (c >> (6 * more) & 0x3F));
    }
    return r;
}
static string str(const char* s) { return s ? s : ""; }
static u16 wide(const char16_t* s) { return s ? s : u""; }
static string esc(const string& s) {
    string r;
    for (char c : s) r += c == '\\' ? "\\\\" : c == '\t' ? "\\t" : c == '\n' ? "\\n" : string(1, c);
    return r;
}
static string esc(const u16& s) { return esc(toU8(s)); }
static string trim(const string& s) {
    size_t b = s.find_first_not_of(" \t\r"), e = s.find_last_not_of(" \t\r");
    return b == string::npos ? "" : s.substr(b, e - b + 1);
}
static vector<string> splitBar(const string& v) {
    vector<string> r;
    for (size_t s = 0, e; !v.empty(); s = e + 1) {
        e = v.find('|', s);
        r.push_back(v.substr(s, e - s));
        if (e == string::npos) break;
    }
    return r;
}
static string num(double d) { // like %.17g, but free of the locale
    char b[40];
    return string(b, std::to_chars(b, b + sizeof b, d, std::chars_format::general, 17).ptr);
}
template <class T> static string nums(const T* v, int n) {
    string r;
    for (int i = 0; i < n; ++i) r += (i ? " " : "") + num(v[i]);
    return r;
}
template <class T, class F> static string join(const vector<T>& v, F f) {
    string r;
    for (size_t i = 0; i < v.size(); ++i) r += (i ? ";" : "") + f(v[i]);
    return r;
}
static string gtext(const G& g) { // .NET "D" format
    char b[40];
    std::snprintf(b, sizeof b, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g.a, g.b, g.c,
                  g.d[0], g.d[1], g.d[2], g.d[3], g.d[4], g.d[5], g.d[6], g.d[7]);
    return b;
}
static string gfield(const G& g) { return none(g) ? "" : gtext(g); }
static G guidOf(const string& text) { // two FNV-1a 64-bit passes with different offset bases, then mixed
    uint64_t h[2] = {0xcbf29ce484222325ULL, 0x6c62272e07bb0142ULL};
    for (uint64_t& x : h) {
        for (unsigned char c : text) x = (x ^ c) * 0x100000001b3ULL;
        x = (x ^ x >> 33) * 0xff51afd7ed558ccdULL; x ^= x >> 33;
    }
    G g{uint32_t(h[0] >> 32), uint16_t(h[0] >> 16), uint16_t(h[0]), {}};
    for (int i = 0; i < 8; ++i) g.d[i] = uint8_t(h[1] >> (56 - 8 * i));
    return g;
}
static string baseName(const string& p) { return p.substr(p.find_last_of("/\\") + 1); }
static bool matches(const string& name, const string& path) { return name == path || name == baseName(path); }
static bool listed(const vector<string>& names, const string& path) {
    for (auto& n : names) if (n == "*" || matches(n, path)) return true;
    return false;
}

// ---- log and output folder ----
static void logLine(const string& line) {
    std::error_code ec;
    fs::create_directories(X.output, ec);
    std::ofstream(X.output / "exporter.log", std::ios::app | std::ios::binary) << line << '\n';
}
static void fail(const string& what) { X.error = true; logLine("error\t" + esc(what)); }
static fs::path versionPath(const string& file, int n) { return X.output / (baseName(file) + ".v" + std::to_string(n) + ".txt"); }
static int highestVersion(const string& file) {
    string pre = baseName(file) + ".v"; int best = 0; std::error_code ec;
    for (fs::directory_iterator it(X.output, ec), end; !ec && it != end; it.increment(ec)) {
        string n = it->path().filename().string(); int v = 0;
        if (n.size() <= pre.size() + 4 || n.compare(0, pre.size(), pre) || n.compare(n.size() - 4, 4, ".txt")) continue;
        auto r = std::from_chars(n.data() + pre.size(), n.data() + n.size() - 4, v);
        if (r.ec == std::errc() && r.ptr == n.data() + n.size() - 4) best = std::max(best, v);
    }
    return best;
}

// ---- settings and export files ----
static void readSettings() {
    const char* env = std::getenv("ELRALIA_EXPORTER_SETTINGS");
    std::ifstream f(env ? env : "");
    for (string line; std::getline(f, line);) {
        line = trim(line);
        size_t eq = line.find('=');
        if (line.empty() || line[0] == '#' || eq == string::npos) continue;
        string k = trim(line.substr(0, eq)), v = trim(line.substr(eq + 1));
        if (k == "output" && !v.empty()) X.output = v;
        else if (k == "select") { X.hasSelect = true; X.rounds.push_back(splitBar(v)); }
        else if (k == "visible") X.visible = splitBar(v);
        else if (k == "nolines") X.nolines = splitBar(v);
        else if (k == "location") X.location = std::atoi(v.c_str());
        else if (k == "selection") X.selection = v == "1";
        else if (k == "properties") { X.hasProps = true; X.props = splitBar(v); }
        else if (k == "guidmode") X.guidMode = std::atoi(v.c_str());
        else if (k == "stop") X.stop = std::atol(v.c_str());
        else if (k == "signin") X.refused = v == "refused";
    }
}
static File* findFile(const string& path) {
    for (auto& f : X.files) if (f.path == path) return &f;
    return nullptr;
}
// "count\n", then per category "name\ncount\n" and one line per value.
static bool parseParams(const u16& t, Params& out) {
    size_t pos = 0, cats, n;
    auto line = [&](u16& l) {
        size_t e = t.find(u'\n', pos);
        if (e == u16::npos) return false;
        l = t.substr(pos, e - pos); pos = e + 1; return true;
    };
    auto count = [&](size_t& c) {
        u16 l; c = 0;
        if (!line(l) || l.empty() || l.size() > 9) return false;
        for (char16_t d : l) { if (d < u'0' || d > u'9') return false; c = c * 10 + (d - u'0'); }
        return true;
    };
    if (!count(cats)) return false;
    for (size_t i = 0; i < cats; ++i) {
        out.emplace_back();
        if (!line(out.back().first) || !count(n)) return false;
        for (u16 v; n--; out.back().second.push_back(v)) if (!line(v)) return false;
    }
    return pos == t.size();
}

// ---- the open model; calls without one log an error ----
static Model* cur(const char* fn) {
    if (!X.model) fail(string(fn) + ": no open transaction");
    return X.model ? &*X.model : nullptr;
}
static Obj* objOf(const G& id, const char* fn) {
    Model* m = cur(fn);
    if (!m) return nullptr;
    auto it = m->objs.find(id);
    if (it == m->objs.end()) fail(string(fn) + ": no object " + gtext(id));
    return it == m->objs.end() ? nullptr : &it->second;
}
static Mesh& meshIn(Model& m, const G& id) {
    if (!m.meshes.count(id)) m.meshOrder.push_back(id);
    return m.meshes[id];
}
static Mesh* meshOf(const G& id, const char* fn) { Model* m = cur(fn); return m ? &meshIn(*m, id) : nullptr; }
#define OBJ(id) objOf(id, __func__)
#define MESH(id) meshOf(id, __func__)
static Obj& newObj(Model& m, const G& id) { m.objOrder.push_back(id); return m.objs[id]; }
static Mat mul(const Mat& a, const Mat& b) {
    Mat r{};
    for (int i = 0; i < 16; ++i) for (int k = 0; k < 4; ++k) r[i] += a[k * 4 + i % 4] * b[i / 4 * 4 + k];
    return r;
}
static Mat load(const double* m) { Mat r = I4; if (m) std::copy(m, m + 16, r.begin()); return r; }
static V3 apply(const Mat& m, const V3& p, double w) {
    return {m[0] * p.x + m[4] * p.y + m[8] * p.z + m[12] * w, m[1] * p.x + m[5] * p.y + m[9] * p.z + m[13] * w,
            m[2] * p.x + m[6] * p.y + m[10] * p.z + m[14] * w};
}
static V3 unit(const V3& v) {
    double l = std::sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    return l > 0 ? V3{v.x / l, v.y / l, v.z / l} : v;
}

// ---- a version file ----
static string pt(const V3& p) { double d[3]{p.x, p.y, p.z}; return nums(d, 3); }
static void writeTree(const Model& m, const G& id, std::set<G>& done, string& out) {
    if (!done.insert(id).second) return;
    const Obj& o = m.objs.at(id); string g = gtext(id);
    out += "object\t" + g + '\t' + gfield(o.parent) + '\t' + esc(o.name) + '\t' + std::to_string(o.srcInt) + '\t' +
           esc(o.srcUid) + '\t' + gfield(o.mesh) + '\t' + nums(o.m.data(), 16) + '\t' +
           (o.hasColor ? nums(o.color, 4) : "") + '\t' + gfield(o.clonedFrom) + '\n';
    for (auto& t : o.tags) out += "tag\t" + g + '\t' + esc(t.first) + '\t' + esc(t.second) + '\n';
    for (auto& p : o.props) out += "property\t" + g + '\t' + esc(p[0]) + '\t' + esc(p[1]) + '\t' + esc(p[2]) + '\n';
    for (const G& k : o.kids) writeTree(m, k, done, out);
}
static string versionText(const Model& m, int n, const string& note) {
    string out = "model\t" + gtext(m.id) + '\t' + esc(m.file) + '\t' + std::to_string(n) + '\t' + esc(note) + '\n';
    const File& f = *findFile(m.file);
    out += "file\t" + esc(f.path) + '\t' + gtext(f.fp) + '\t' + esc(f.units) + '\t' +
           (f.hasParams ? std::to_string(f.params.size()) : "none") + '\n';
    for (auto& c : f.params) for (auto& p : c.second) out += "parameter\t" + esc(c.first) + '\t' + esc(p) + '\n';
    out += "site\t" + nums(m.site.data(), 16) + '\n';
    std::set<G> done;
    writeTree(m, m.id, done, out); // the root, then trees not under it
    for (const G& id : m.objOrder) if (none(m.objs.at(id).parent)) writeTree(m, id, done, out);
    for (auto& c : m.colorNames) out += "colorname\t" + nums(c.first.data(), 4) + '\t' + esc(c.second) + '\n';
    auto three = [](auto& t) { return nums(t.data(), 3); };
    for (const G& id : m.meshOrder) {
        const Mesh& h = m.meshes.at(id);
        out += "mesh\t" + gtext(id) + '\t' + join(h.v, pt) + '\t' + join(h.n, pt) + '\t' + join(h.t, three) + '\t' +
               join(h.tn, three) + '\t' + join(h.lines, [](auto& l) { return nums(l.data(), 6); }) + '\t' +
               (h.exported ? "1" : "0") + '\n';
    }
    for (auto& l : m.grid) out += "gridline\t" + esc(l.first) + '\t' + nums(l.second.data(), 6) + '\n';
    for (auto& l : m.levels) out += "level\t" + esc(l.first) + '\t' + num(l.second) + '\n';
    return out;
}

// ---- exporter, session, log ----
EXPORT void setLibraryPath(const char* path) { libraryPath = str(path); }
EXPORT void createModelExporter(const char* hostApp, const char* pluginVersion) {
    X = Exporter();
    X.host = str(hostApp); X.version = str(pluginVersion);
    readSettings();
}
EXPORT void deleteModelExporter() { X = Exporter(); }
EXPORT bool validateSession() { return !X.refused; }
EXPORT void logInfo(const char* s) { logLine("info\t" + esc(str(s))); }
EXPORT void logWarning(const char* s) { logLine("warning\t" + esc(str(s))); }
EXPORT void logError(const char* s) { fail(str(s)); }
EXPORT bool hasError() { return X.error; }
EXPORT void updateProgress(const char* file, int32_t count, int32_t end) {
    logLine("progress\t" + esc(str(file)) + '\t' + std::to_string(count) + '\t' + std::to_string(end));
}
EXPORT void updateProgressLabel(const char* file, const char16_t* label) { logLine("label\t" + esc(str(file)) + '\t' + esc(wide(label))); }

// ---- export files and what the user picked ----
EXPORT void addExportFile(const char* sourceFile, G fingerprint, const char* units, const char16_t* paramInfo) {
    string path = str(sourceFile); u16 text = wide(paramInfo); Params p;
    File* f = findFile(path);
    if (!f) { X.files.push_back(File()); f = &X.files.back(); f->path = path; }
    f->fp = fingerprint; f->units = str(units); f->params.clear();
    f->hasParams = !text.empty() && parseParams(text, p);
    if (f->hasParams) f->params = std::move(p);
    else if (!text.empty()) fail("addExportFile: malformed parameter info for " + path);
}
EXPORT void setupExportFiles() {
    X.setup.clear(); X.cats.clear();
    for (auto& f : X.files) { X.setup.push_back(f.path); for (auto& c : f.params) X.cats.insert(c.first); }
    logLine("info\tsetupExportFiles: " + std::to_string(X.setup.size()) + " files, " + std::to_string(X.cats.size()) + " property categories");
}
EXPORT const char16_t* selectExportFiles() { // nullptr = the user cancelled
    vector<string> picked;
    if (X.round >= (X.hasSelect ? X.rounds.size() : 1)) return nullptr;
    if (!X.hasSelect) picked = X.setup;
    else for (auto& name : X.rounds[X.round])
        for (auto& p : X.setup) if (matches(name, p) && std::find(picked.begin(), picked.end(), p) == picked.end()) picked.push_back(p);
    X.round++;
    string all;
    for (size_t i = 0; i < picked.size(); ++i) all += (i ? "\n" : "") + picked[i];
    retSel = toU16(all);
    return retSel.c_str();
}
EXPORT int32_t getExportVisibilitySetting(const char* file) { return listed(X.visible, str(file)) ? 1 : 0; }
EXPORT bool getExportLinesSetting(const char* file) { return !listed(X.nolines, str(file)); }
EXPORT int32_t getExportLocationSetting() { return X.location; }
EXPORT void setExportLocationSetting(int32_t loc) { X.location = loc; }
EXPORT bool isExportSelected() { return X.selection; }
EXPORT int32_t getGuidGenerationMode() { return X.guidMode; }
EXPORT bool isStopped() { return ++X.stopCalls >= X.stop && X.stop >= 0; }
EXPORT bool isPropertyCategorySelected(const char16_t* cat) {
    return X.cats.count(wide(cat)) && (!X.hasProps || listed(X.props, toU8(wide(cat))));
}

// ---- transactions ----
EXPORT bool isNewExport(const char* sourceFile) { return highestVersion(str(sourceFile)) == 0; }
EXPORT bool openTransaction(const char* sourceFile) {
    string path = str(sourceFile);
    if (X.model || !findFile(path)) {
        logLine("warning\topenTransaction: " + (X.model ? string("a transaction is open") : "not registered: " + esc(path)));
        return false;
    }
    X.model.emplace();
    X.model->file = X.lastFile = path;
    X.model->id = guidOf(path);
    newObj(*X.model, X.model->id).name = toU16(baseName(path));
    return true;
}
EXPORT void abortTransaction() { X.model.reset(); }
EXPORT bool commitTransaction(const char* revisionNote) {
    if (!X.model) { logLine("warning\tcommitTransaction: no open transaction"); return false; }
    int n = highestVersion(X.model->file) + 1;
    fs::path path = versionPath(X.model->file, n);
    string text = versionText(*X.model, n, str(revisionNote));
    X.model.reset();
    std::error_code ec;
    fs::create_directories(X.output, ec);
    std::ofstream f(path, std::ios::binary);
    f << text; f.close();
    if (!f) fail("commitTransaction: cannot write " + path.string());
    else logLine("info\tcommitted " + esc(path.string()));
    return bool(f);
}
EXPORT G getModelId() { return X.model ? X.model->id : G{}; }
EXPORT void setSourceSiteTransform(const double* m) { if (Model* md = cur(__func__)) md->site = load(m); }
EXPORT const double* getSourceSiteTransformOfPreviousVersion() {
    string file = X.model ? X.model->file : X.lastFile;
    int n = file.empty() ? 0 : highestVersion(file);
    std::ifstream f(n ? versionPath(file, n) : fs::path());
    retSite = I4;
    for (string line; std::getline(f, line);) {
        if (line.rfind("site\t", 0)) continue;
        const char *p = line.data() + 5, *e = line.data() + line.size();
        for (int i = 0; i < 16 && p < e; ++i) p = std::from_chars(p, e, retSite[i]).ptr + 1;
        break;
    }
    return retSite.data();
}

// ---- objects ----
EXPORT G makeGuidFromText(const char* text) { return guidOf(str(text)); }
EXPORT bool idAlreadyExists(G id) { Model* m = cur(__func__); return m && m->objs.count(id); }
EXPORT void createObject(G id, const char16_t* name) {
    Model* m = cur(__func__);
    if (m && none(id)) fail("createObject: empty id");
    else if (m) (m->objs.count(id) ? m->objs[id] : newObj(*m, id)).name = wide(name);
}
EXPORT void renameObject(G id, const char16_t* name) { if (Obj* o = OBJ(id)) o->name = wide(name); }
EXPORT const char16_t* getObjectName(G id) {
    Obj* o = OBJ(id);
    retName = o ? o->name : u"";
    return retName.c_str();
}
EXPORT void setObjectSourceIntegerAndUniqueIds(G id, int32_t integerId, const char* uniqueId) {
    if (Obj* o = OBJ(id)) { o->srcInt = integerId; o->srcUid = str(uniqueId); }
}
EXPORT void addObjectToParent(G id, G parentId) { // moves the object; an empty parent detaches it
    Obj* o = OBJ(id);
    if (!o || (!none(parentId) && !OBJ(parentId))) return;
    auto& objs = X.model->objs;
    for (G a = parentId; !none(a); a = objs.at(a).parent)
        if (a == id) return fail("addObjectToParent: " + gtext(id) + " would be its own ancestor");
    if (!none(o->parent)) { auto& k = objs.at(o->parent).kids; k.erase(std::remove(k.begin(), k.end(), id), k.end()); }
    o->parent = parentId;
    if (!none(parentId)) objs.at(parentId).kids.push_back(id);
}
EXPORT G getObjectParent(G id) { Obj* o = OBJ(id); return o ? o->parent : G{}; }
EXPORT const G* getChildren(G id, int32_t* numChildren) {
    Obj* o = OBJ(id);
    retKids = o ? o->kids : vector<G>();
    if (numChildren) *numChildren = int32_t(retKids.size());
    return retKids.data();
}
EXPORT void setObjectTransform(G id, const double* m) { if (Obj* o = OBJ(id)) o->m = load(m); }
EXPORT void postConcatObjectTransform(G id, const double* m) { if (Obj* o = OBJ(id)) o->m = mul(load(m), o->m); } // N after T
EXPORT void preConcatObjectTransform(G id, const double* m) { if (Obj* o = OBJ(id)) o->m = mul(o->m, load(m)); }  // N before T
EXPORT const double* getObjectTransform(G id) {
    Obj* o = OBJ(id);
    retMat = o ? o->m : I4;
    return retMat.data();
}
// The add-in colours a curve's node before it creates it, so a colour makes the object when missing.
EXPORT void setObjectColor(G id, int32_t r, int32_t g, int32_t b, int32_t a) {
    Model* m = cur(__func__);
    if (!m) return;
    Obj& o = m->objs.count(id) ? m->objs[id] : newObj(*m, id);
    o.hasColor = true; o.color[0] = r; o.color[1] = g; o.color[2] = b; o.color[3] = a;
}
EXPORT void setColorName(int32_t r, int32_t g, int32_t b, int32_t a, const char16_t* name) {
    Model* m = cur(__func__);
    std::array<int32_t, 4> c{r, g, b, a};
    if (!m) return;
    for (auto& e : m->colorNames) if (e.first == c) { e.second = wide(name); return; }
    m->colorNames.emplace_back(c, wide(name));
}
EXPORT void addTagToObject(const char16_t* tagName, const char16_t* tagValue, G id) {
    Obj* o = OBJ(id);
    if (!o) return;
    for (auto& t : o->tags) if (t.first == wide(tagName)) { t.second = wide(tagValue); return; }
    o->tags.emplace_back(wide(tagName), wide(tagValue));
}
EXPORT bool objectHasTagName(G id, const char16_t* name) {
    Obj* o = OBJ(id);
    return o && std::any_of(o->tags.begin(), o->tags.end(), [&](auto& t) { return t.first == wide(name); });
}
EXPORT void addObjectProperty(G id, const char16_t* cat, const char16_t* name, const char16_t* val) {
    if (Obj* o = OBJ(id)) o->props.push_back({wide(cat), wide(name), wide(val)});
}
EXPORT void setObjectWithMesh(G id, G meshId) {
    Obj* o = OBJ(id);
    if (!o) return;
    o->mesh = meshId;
    if (!none(meshId)) meshIn(*X.model, meshId);
}
EXPORT G getObjectMesh(G id) { Obj* o = OBJ(id); return o ? o->mesh : G{}; }
static G cloneTree(Model& m, const G& src, const G& parent, const string& name, bool root) {
    G id = guidOf(gtext(src) + name);
    if (m.objs.count(id)) { fail("cloneObjectTree: " + gtext(id) + " exists already"); return G{}; }
    Obj copy = m.objs.at(src);
    vector<G> kids = std::move(copy.kids);
    copy.kids.clear(); copy.parent = parent; copy.clonedFrom = src;
    if (root) copy.name = toU16(name);
    newObj(m, id) = copy;
    if (!none(parent)) m.objs.at(parent).kids.push_back(id);
    for (const G& k : kids) cloneTree(m, k, id, name, false);
    return id;
}
EXPORT G cloneObjectTree(G sourceId, const char* name) {
    Obj* o = OBJ(sourceId);
    return o ? cloneTree(*X.model, sourceId, o->parent, str(name), true) : G{};
}

// ---- meshes ----
EXPORT int32_t addVertex(G id, double x, double y, double z) {
    Mesh* h = MESH(id);
    if (h) h->v.push_back({x, y, z});
    return h ? int32_t(h->v.size() - 1) : -1;
}
EXPORT int32_t addNormal(G id, float x, float y, float z) {
    Mesh* h = MESH(id);
    if (h) h->n.push_back({x, y, z});
    return h ? int32_t(h->n.size() - 1) : -1;
}
EXPORT void addTriangleWithNormals(G id, int32_t a, int32_t b, int32_t c, int32_t na, int32_t nb, int32_t nc) {
    Mesh* h = MESH(id);
    if (!h) return;
    for (int32_t v : {a, b, c}) if (v < 0 || v >= int32_t(h->v.size())) return fail("addTriangle: no vertex " + std::to_string(v));
    for (int32_t n : {na, nb, nc}) if (n < -1 || n >= int32_t(h->n.size())) return fail("addTriangle: no normal " + std::to_string(n));
    h->t.push_back({a, b, c});
    h->tn.push_back({na, nb, nc});
}
EXPORT void addTriangle(G id, int32_t a, int32_t b, int32_t c) { addTriangleWithNormals(id, a, b, c, -1, -1, -1); }
EXPORT int32_t getTriangleCount(G id) {
    Model* m = cur(__func__);
    return m && m->meshes.count(id) ? int32_t(m->meshes[id].t.size()) : 0;
}
EXPORT void addLine(G id, double x1, double y1, double z1, double x2, double y2, double z2) {
    if (Mesh* h = MESH(id)) h->lines.push_back({x1, y1, z1, x2, y2, z2});
}
// Each vertex of triangles start..end gets one new normal: the normalized sum of their unit face normals.
EXPORT void smoothTriangleNormals(G id, int32_t start, int32_t end) {
    Mesh* h = MESH(id);
    if (!h) return;
    int64_t first = std::max(start, 0), last = std::min<int64_t>(end, int64_t(h->t.size()) - 1);
    std::map<int32_t, V3> sum; vector<int32_t> order;
    for (int64_t i = first; i <= last; ++i) {
        const auto& t = h->t[i]; const V3 &p = h->v[t[0]], &q = h->v[t[1]], &r = h->v[t[2]];
        V3 u{q.x - p.x, q.y - p.y, q.z - p.z}, w{r.x - p.x, r.y - p.y, r.z - p.z};
        V3 n = unit({u.y * w.z - u.z * w.y, u.z * w.x - u.x * w.z, u.x * w.y - u.y * w.x});
        for (int32_t k : t) {
            if (!sum.count(k)) order.push_back(k);
            V3& s = sum[k]; s.x += n.x; s.y += n.y; s.z += n.z;
        }
    }
    std::map<int32_t, int32_t> index;
    for (int32_t k : order) { index[k] = int32_t(h->n.size()); h->n.push_back(unit(sum[k])); }
    for (int64_t i = first; i <= last; ++i) for (int j = 0; j < 3; ++j) h->tn[i][j] = index[h->t[i][j]];
}
EXPORT void transformVertices(G id, const double* m) {
    Mesh* h = MESH(id);
    if (!h) return;
    Mat M = load(m);
    for (V3& v : h->v) v = apply(M, v, 1);
    for (V3& n : h->n) n = unit(apply(M, n, 0));
    for (auto& l : h->lines) {
        V3 a = apply(M, {l[0], l[1], l[2]}, 1), b = apply(M, {l[3], l[4], l[5]}, 1);
        l = {a.x, a.y, a.z, b.x, b.y, b.z};
    }
}
// A closed cylinder along +Z from 0 to height: side triangles with radial normals, caps facing -Z and +Z.
EXPORT void createCylinder(G id, float height, float radius, int32_t divisions) {
    Mesh* h = MESH(id);
    if (!h) return;
    int32_t d = std::max(divisions, 3), v0 = int32_t(h->v.size()), n0 = int32_t(h->n.size());
    for (int32_t i = 0; i < d; ++i) { // ring i: bottom vertex v0 + 2i, top vertex v0 + 2i + 1, normal n0 + i
        double a = 2 * std::acos(-1.0) * i / d, c = std::cos(a), s = std::sin(a);
        h->v.push_back({radius * c, radius * s, 0});
        h->v.push_back({radius * c, radius * s, height});
        h->n.push_back({c, s, 0});
    }
    int32_t cb = int32_t(h->v.size()), ct = cb + 1, nb = int32_t(h->n.size()), nt = nb + 1;
    h->v.insert(h->v.end(), {{0, 0, 0}, {0, 0, height}});
    h->n.insert(h->n.end(), {{0, 0, -1}, {0, 0, 1}});
    for (int32_t i = 0; i < d; ++i) {
        int32_t j = (i + 1) % d, bi = v0 + 2 * i, bj = v0 + 2 * j, ni = n0 + i, nj = n0 + j;
        h->t.insert(h->t.end(), {{bi, bj, bj + 1}, {bi, bj + 1, bi + 1}, {cb, bj, bi}, {ct, bi + 1, bj + 1}});
        h->tn.insert(h->tn.end(), {{ni, nj, nj}, {ni, nj, ni}, {nb, nb, nb}, {nt, nt, nt}});
    }
}
EXPORT void exportMesh(G id) { if (Mesh* h = MESH(id)) h->exported = true; }

// ---- grid ----
EXPORT void addGridLine(const char16_t* label, double x1, double y1, double z1, double x2, double y2, double z2) {
    if (Model* m = cur(__func__)) m->grid.push_back({wide(label), {x1, y1, z1, x2, y2, z2}});
}
EXPORT void addGridLevel(const char16_t* name, double elevation) { if (Model* m = cur(__func__)) m->levels.push_back({wide(name), elevation}); }
