#pragma warning disable 1591

namespace Gaea.UI {
    
    
    /// <summary>
    /// Simplex
    /// </summary>
    public partial class Simplex : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.nl = ((Gaea.UI.Simplex)(target));
            return;
            case 2:
            this.nm = ((ControlzEx.Behaviors.WindowChromeBehavior)(target));
            return;
            case 3:
            this.nn = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 4:
            this.no = ((System.Windows.Controls.Grid)(target));
            return;
            case 5:
            this.np = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 6:
            this.nq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 7:
            this.nr = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 8:
            this.ns = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 9:
            this.nt = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 10:
            this.nu = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 11:
            this.nw = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 12:
            this.nx = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 13:
            this.ny = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 14:
            this.nz = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 15:
            this.oa = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 16:
            this.ob = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 17:
            this.oc = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 18:
            this.od = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 19:
            this.oe = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 20:
            this.of = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 21:
            this.og = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 22:
            this.oh = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 23:
            this.oi = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 24:
            this.oj = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 25:
            this.ok = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 26:
            this.om = ((System.Windows.Shapes.Path)(target));
            return;
            case 27:
            this.oo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 28:
            this.op = ((System.Windows.Controls.Button)(target));
            return;
            case 29:
            this.oq = ((System.Windows.Controls.Button)(target));
            return;
            case 30:
            this.os = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 31:
            this.ot = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 32:
            this.ou = ((System.Windows.Controls.Button)(target));
            return;
            case 33:
            this.ov = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 34:
            this.ow = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 35:
            this.ox = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 36:
            this.oy = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 37:
            this.oz = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 38:
            this.pa = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 39:
            this.pb = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 40:
            this.pc = ((System.Windows.Controls.Button)(target));
            return;
            case 41:
            this.pd = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 42:
            this.pe = ((System.Windows.Controls.Button)(target));
            return;
            case 43:
            this.pf = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 44:
            this.pg = ((System.Windows.Controls.Button)(target));
            return;
            case 45:
            this.ph = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 46:
            this.pi = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 47:
            this.pj = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 48:
            this.pk = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 49:
            this.pl = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 50:
            this.pm = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 51:
            this.pn = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 52:
            this.pp = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 53:
            this.pq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 54:
            this.pr = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 55:
            this.ps = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 56:
            this.pu = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 57:
            this.pw = ((System.Windows.Controls.Button)(target));
            return;
            case 58:
            this.px = ((System.Windows.Controls.Button)(target));
            return;
            case 59:
            this.py = ((System.Windows.Controls.Button)(target));
            return;
            case 60:
            this.pz = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 61:
            this.qa = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 62:
            this.qb = ((System.Windows.Controls.Button)(target));
            return;
            case 63:
            this.qc = ((System.Windows.Controls.Button)(target));
            return;
            case 64:
            this.qd = ((System.Windows.Controls.Button)(target));
            return;
            case 65:
            this.qe = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 66:
            this.qf = ((System.Windows.Controls.Button)(target));
            return;
            case 67:
            this.qg = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 68:
            this.qh = ((System.Windows.Controls.MenuItem)(target));
            
            #line 361 "..\..\..\MainWindow\Simplex.xaml"
            this.qh.Click += new System.Windows.RoutedEventHandler(this.MnuLoadNotes_OnClick);
            
            #line default
            #line hidden
            return;
            case 69:
            this.qi = ((System.Windows.Controls.MenuItem)(target));
            
            #line 362 "..\..\..\MainWindow\Simplex.xaml"
            this.qi.Click += new System.Windows.RoutedEventHandler(this.MnuSaveNotes_OnClick);
            
            #line default
            #line hidden
            return;
            case 70:
            this.qj = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 71:
            this.qk = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 72:
            this.ql = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 73:
            this.qm = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 74:
            this.qn = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 75:
            this.qo = ((System.Windows.Controls.Grid)(target));
            return;
            case 76:
            this.qp = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 77:
            this.qq = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 78:
            this.qr = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 79:
            this.qs = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 80:
            this.qt = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 81:
            this.qu = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 82:
            this.qv = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 83:
            this.qw = ((System.Windows.Controls.Grid)(target));
            return;
            case 84:
            this.qx = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 85:
            this.qy = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 86:
            this.qz = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 87:
            this.ra = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 88:
            this.rb = ((System.Windows.Controls.Button)(target));
            return;
            case 89:
            this.rc = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 90:
            this.rd = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 91:
            this.re = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 92:
            this.rf = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 93:
            this.rg = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 94:
            this.rh = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 95:
            this.ri = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 96:
            this.rj = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 97:
            this.rk = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 98:
            this.rl = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 99:
            this.rm = ((System.Windows.Controls.Grid)(target));
            return;
            case 100:
            this.rn = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 101:
            this.ro = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 102:
            this.rp = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 103:
            this.rq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 104:
            this.rr = ((System.Windows.Controls.Button)(target));
            return;
            case 105:
            this.rs = ((System.Windows.Controls.Button)(target));
            return;
            case 106:
            this.rt = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 107:
            this.ru = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 108:
            this.rv = ((System.Windows.Controls.Button)(target));
            return;
            case 109:
            this.rw = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 110:
            this.rx = ((System.Windows.Controls.Button)(target));
            return;
            case 111:
            this.ry = ((System.Windows.Controls.Button)(target));
            return;
            case 112:
            this.rz = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 113:
            this.sa = ((System.Windows.Controls.Grid)(target));
            return;
            case 114:
            this.sb = ((System.Windows.Controls.Button)(target));
            return;
            case 115:
            this.sc = ((Gaea.UI.Editors.EditorBase)(target));
            return;
            case 116:
            this.sd = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 117:
            this.se = ((Gaea.UI.Build.BuildManagerEx)(target));
            return;
            case 118:
            this.sf = ((System.Windows.Controls.Grid)(target));
            return;
            case 119:
            this.sg = ((Gaea.UI.Graph.GraphBase)(target));
            return;
            case 120:
            this.sh = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 121:
            this.sj = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 122:
            this.sk = ((System.Windows.Controls.Button)(target));
            return;
            case 123:
            this.sl = ((System.Windows.Controls.Button)(target));
            return;
            case 124:
            this.sm = ((System.Windows.Controls.Button)(target));
            return;
            case 125:
            this.sn = ((System.Windows.Controls.ToolBarTray)(target));
            return;
            case 126:
            this.so = ((System.Windows.Controls.Button)(target));
            return;
            case 127:
            this.sp = ((System.Windows.Controls.Button)(target));
            return;
            case 128:
            this.sq = ((System.Windows.Controls.Button)(target));
            return;
            case 129:
            this.sr = ((System.Windows.Controls.Button)(target));
            return;
            case 130:
            this.st = ((System.Windows.Controls.Button)(target));
            return;
            case 131:
            this.su = ((System.Windows.Controls.Button)(target));
            return;
            case 132:
            this.sv = ((System.Windows.Controls.Button)(target));
            return;
            case 133:
            this.sw = ((System.Windows.Controls.Button)(target));
            return;
            case 134:
            this.sx = ((System.Windows.Controls.Button)(target));
            return;
            case 135:
            this.sy = ((System.Windows.Controls.Button)(target));
            return;
            case 136:
            this.sz = ((System.Windows.Controls.Grid)(target));
            return;
            case 137:
            this.ta = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 138:
            this.tb = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 139:
            this.tc = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 140:
            this.td = ((System.Windows.Controls.Button)(target));
            return;
            case 141:
            this.te = ((System.Windows.Controls.Button)(target));
            return;
            case 142:
            this.tf = ((System.Windows.Controls.Button)(target));
            return;
            case 143:
            this.tg = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 144:
            this.th = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 145:
            this.ti = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 146:
            this.tj = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 147:
            this.tk = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 148:
            this.tl = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 149:
            this.tm = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 150:
            this.tn = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 151:
            this.tp = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 152:
            this.tq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 153:
            this.tr = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 154:
            this.ts = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 155:
            this.tt = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 156:
            this.tu = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 157:
            this.tv = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 158:
            this.tw = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 159:
            this.tx = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 160:
            this.ty = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 161:
            this.tz = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 162:
            this.ua = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 163:
            this.ub = ((System.Windows.Controls.Button)(target));
            return;
            case 164:
            this.uc = ((System.Windows.Controls.ListBox)(target));
            return;
            case 165:
            this.ud = ((Enterwell.Clients.Wpf.Notifications.Controls.NotificationMessageContainer)(target));
            return;
            case 166:
            this.ue = ((Markdig.Wpf.MarkdownViewer)(target));
            return;
            case 167:
            this.uf = ((System.Windows.Controls.Image)(target));
            return;
            case 168:
            this.ug = ((System.Windows.Controls.Grid)(target));
            return;
            case 169:
            this.uh = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 170:
            this.ui = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 171:
            this.uj = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 172:
            this.uk = ((Gaea.UI.Controls.MapViewer)(target));
            return;
            case 173:
            this.ul = ((System.Windows.Controls.Grid)(target));
            return;
            case 174:
            this.um = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 175:
            this.un = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 176:
            this.uo = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 177:
            this.up = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 178:
            this.uq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 179:
            this.ur = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 180:
            this.us = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 181:
            this.ut = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 182:
            this.uu = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 183:
            this.uv = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 184:
            this.uw = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 185:
            this.ux = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 186:
            this.uy = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 187:
            this.uz = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 188:
            this.va = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 189:
            this.vb = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 190:
            this.vc = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 191:
            this.vd = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 192:
            this.ve = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 193:
            this.vf = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 194:
            this.vg = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 195:
            this.vh = ((Gaea.UI.Editors.ViewportEditor)(target));
            return;
            case 196:
            this.vi = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 197:
            this.vj = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 198:
            this.vk = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 199:
            this.vl = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 200:
            this.vm = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 201:
            this.vn = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 202:
            this.vo = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 203:
            this.vp = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 204:
            this.vq = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 205:
            this.vr = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 206:
            this.vs = ((System.Windows.Controls.Grid)(target));
            return;
            case 207:
            this.vt = ((System.Windows.Controls.Button)(target));
            return;
            case 208:
            this.vu = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 209:
            this.vv = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 210:
            this.vw = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 211:
            this.vx = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 212:
            this.vy = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 213:
            this.vz = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 214:
            this.wa = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 215:
            this.wb = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 216:
            this.wc = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 217:
            this.wd = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 218:
            this.we = ((System.Windows.Controls.Button)(target));
            return;
            case 219:
            this.wf = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 220:
            this.wg = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 221:
            this.wh = ((System.Windows.Controls.Expander)(target));
            return;
            case 222:
            this.wi = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 223:
            this.wj = ((System.Windows.Controls.Expander)(target));
            return;
            case 224:
            this.wk = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 225:
            this.wl = ((System.Windows.Controls.Expander)(target));
            return;
            case 226:
            this.wm = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 227:
            this.wn = ((System.Windows.Controls.Expander)(target));
            return;
            case 228:
            this.wo = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 229:
            this.wp = ((System.Windows.Controls.Expander)(target));
            return;
            case 230:
            this.wq = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 231:
            this.wr = ((System.Windows.Controls.Expander)(target));
            return;
            case 232:
            this.ws = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 233:
            this.wt = ((System.Windows.Controls.Expander)(target));
            return;
            case 234:
            this.wu = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 235:
            this.wv = ((System.Windows.Controls.Expander)(target));
            return;
            case 236:
            this.ww = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 237:
            this.wx = ((System.Windows.Controls.Expander)(target));
            return;
            case 238:
            this.wy = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 239:
            this.wz = ((System.Windows.Controls.Expander)(target));
            return;
            case 240:
            this.xa = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 241:
            this.xb = ((System.Windows.Controls.Expander)(target));
            return;
            case 242:
            this.xc = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 243:
            this.xd = ((System.Windows.Controls.Expander)(target));
            return;
            case 244:
            this.xe = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 245:
            this.xf = ((System.Windows.Controls.Expander)(target));
            return;
            case 246:
            this.xg = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 247:
            this.xh = ((System.Windows.Controls.Expander)(target));
            return;
            case 248:
            this.xi = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 249:
            this.xj = ((System.Windows.Controls.Expander)(target));
            return;
            case 250:
            this.xk = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 251:
            this.xl = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 252:
            this.xm = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 253:
            this.xn = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 254:
            this.xo = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 255:
            this.xp = ((System.Windows.Shapes.Rectangle)(target));
            return;
            default:
            this._contentLoaded = true;
            return;
            }
        }
    }
}

#pragma warning restore 1591
