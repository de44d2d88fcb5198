-- Stand-in for the Gestores ERP database schema (the store's PostgreSQL database that the ERP owns).
-- Only the tables the code uses and does not create itself, with only the columns its SQL names,
-- typed as the code reads them. Loaded by up.sh into database gestores after each re-create.
-- Each part appends its own block below, headed by a comment naming the part.

-- == Base: branches, shared catalog, sequences, configuration, products (issue 4) ==

-- GestoresBootstrapService.ReadBranchesAsync (cod_filial read with GetInt32); TorveRa's company read.
create table cad_filiais (
    cod_filial        integer primary key,
    fantasia          varchar(60),
    razao_social      varchar(60),
    cnpj              varchar(18),
    cidade            varchar(60),
    uf                varchar(2),
    cod_municipio     varchar(7),
    regime_tributario varchar(1),
    crt               varchar(1),
    perfil_sped_fiscal varchar(1),
    tipo_atividade    varchar(1),
    insc_estadual     varchar(20),
    logradouro        varchar(60),
    numero            varchar(10),
    bairro            varchar(60),
    sit               varchar(1) default 'A',
    data_ex           timestamp
);

-- GestoresSequenceService (004 and 005), ProductReturnApplicationService.PendingRecords: operational branch
-- filial_comp registers in the catalog of branch cod_filial.
create table cad_filiais_compartilhar_dados (
    cod_filial  integer not null,
    filial_comp integer not null,
    sit         varchar(1) default 'A',
    primary key (cod_filial, filial_comp)
);

-- FiscalEntryService.Launch ReserveGestoresCodeAsync: last code used per branch and table.
create table seg_tabela (
    cod_filial integer not null,
    tabela     varchar(60) not null,
    seq        integer not null default 0,
    primary key (cod_filial, tabela)
);

-- MixFiscalTokenCaptureService: the branch's MixFiscal integration token.
create table tab_configuracao (
    cod_filial       integer primary key,
    token_mix_fiscal varchar(200)
);

-- Products (ProductReturnApplicationService, ProductTaxDetailsService, FiscalEntryService, FiscalConformanceEvidence):
-- id_produto = cod_filial * 100000 + cod_produto (ProductTaxNormalizationService.Audit sequence rule).
create table est_produto (
    id_produto        integer primary key,
    cod_filial        integer not null,
    cod_produto       integer not null,
    desc_produto      varchar(120),
    cod_barra         varchar(20),
    cbarra            varchar(20),
    eantrib           varchar(20),
    ncm               varchar(8),
    cest              varchar(7),
    participa_lei_224_2025 varchar(1),
    id_setor          integer,
    id_unidade        integer,
    id_local          integer,
    id_motivo         integer,
    id_calc_icms      bigint,
    id_figura         bigint,
    id_calc_ibs_cbs   bigint,
    preco_venda       numeric(15,4),
    preco_compra      numeric(15,4),
    preco_custo       numeric(15,4),
    preco_custo_medio numeric(15,4),
    custo_contabil    numeric(15,4),
    usa_rentabilidade varchar(1),
    tipo_rentabilidade varchar(1),
    usa_grade         varchar(1),
    usa_serial        varchar(1),
    controla_lote     varchar(1),
    usa_combustivel   varchar(1),
    possui_quebra_perda varchar(1),
    percentual_perda  numeric(7,4),
    adicionar_perda_estoque varchar(1),
    sit               varchar(1) default 'A',
    inativo           varchar(1) default 'N',
    data_al           date,
    hora_al           time(0),
    use_al            varchar(30),
    data_ex           timestamp,
    unique (cod_filial, cod_produto)
);

-- == end of base block ==

-- == Catalog bridge: brands and tax rules of product registration (issue 8) ==

-- Catalog.GestoresProductRepository: brands listed and created (id = cod_filial * 100000 + cod_marca).
create table est_marca (
    id_marca   integer primary key,
    cod_marca  integer not null,
    cod_filial integer not null,
    desc_marca varchar(60) not null,
    sit        varchar(1) default 'A',
    data_al    date,
    hora_al    time(0),
    use_al     varchar(30),
    data_ex    timestamp
);
alter table est_produto add column id_marca integer;

-- ProductTaxNormalizationService (registration path): the ICMS rule and its UF detail, PIS/COFINS
-- figure, IBS/CBS rule and its NF-e/NFC-e details (id = cod_filial digits then the code).
create table cal_icms (
    id_calc_icms   bigint primary key,
    cod_calc_icms  integer not null,
    cod_filial     integer not null,
    desc_calc_icms varchar(120),
    cenario_mix    varchar(30),
    sit            varchar(1) default 'A',
    data_in        date,
    hora_in        time(0),
    use_in         varchar(30),
    data_ex        timestamp
);
create table cal_icms_uf (
    id_calc_uf     bigint primary key,
    cod_calc_uf    integer not null,
    id_calc_icms   bigint not null,
    cod_filial     integer not null,
    uf_origem      varchar(2),
    uf_destino     varchar(2),
    cfop           varchar(4) not null,
    tipo           varchar(1),
    id_sub_tipo    integer,
    cst            varchar(3),
    csosn          varchar(3),
    aliq_icms      numeric(7,4),
    aliq_reducao   numeric(7,4),
    pfcp           numeric(7,4),
    mva            numeric(7,4),
    aliq_icms_st   numeric(7,4),
    st_reducao     numeric(7,4),
    modbc          varchar(2),
    cbenef         varchar(10),
    aliq_icms_diferido   numeric(7,4),
    aliq_icms_monofasico numeric(7,4),
    ccredpresumido varchar(10),
    pcredpresumido numeric(7,4),
    calcular_icms_desonerado varchar(1),
    sit            varchar(1) default 'A',
    data_in        date,
    hora_in        time(0),
    use_in         varchar(30),
    data_ex        timestamp
);
create table fis_figura (
    id_figura          bigint primary key,
    cod_figura         integer not null,
    cod_filial         integer not null,
    desc_figura        varchar(120),
    cst_venda          varchar(2),
    aliq_pis           numeric(7,4),
    aliq_cofins        numeric(7,4),
    nat_rec            varchar(3),
    cst_venda_suframa  varchar(2),
    nat_rec_suf        varchar(3),
    cst_dev_fornecedor varchar(2),
    cst_dev_cliente    varchar(2),
    nat_rec_dev        varchar(3),
    cst_compra_j       varchar(2),
    aliq_cred_j_pis    numeric(7,4),
    aliq_cred_j_cofins numeric(7,4),
    tp_cred_pj         varchar(3),
    cst_compra_f       varchar(2),
    aliq_cred_f_pis    numeric(7,4),
    aliq_cred_f_cofins numeric(7,4),
    tp_cred_pf         varchar(3),
    tp_cred_dev        varchar(3),
    sit                varchar(1) default 'A',
    data_in            date,
    hora_in            time(0),
    use_in             varchar(30),
    data_ex            timestamp
);
create table cal_ibs_cbs (
    id_calc_ibs_cbs   bigint primary key,
    cod_calc_ibs_cbs  integer not null,
    cod_filial        integer not null,
    desc_calc_ibs_cbs varchar(120),
    uf_origem         varchar(2),
    cst_ibs_cbs       varchar(3),
    classtrib         varchar(6),
    aliq_ibs_estadual numeric(7,4), reducao_ibs_estadual numeric(7,4),
    aliq_ibs_municipal numeric(7,4), reducao_ibs_municipal numeric(7,4),
    aliq_cbs numeric(7,4), reducao_cbs numeric(7,4),
    cstreg varchar(3), cclasstribreg varchar(6),
    paliqefetregibsuf numeric(7,4), paliqefetregibsmun numeric(7,4), paliqefetregcbs numeric(7,4),
    sit               varchar(1) default 'A',
    data_in           date,
    hora_in           time(0),
    use_in            varchar(30),
    data_ex           timestamp
);
create table cal_ibs_cbs_nfe (like cal_ibs_cbs);
alter table cal_ibs_cbs_nfe drop column cod_calc_ibs_cbs, drop column desc_calc_ibs_cbs,
    add column id_ibs_cbs_nfe bigint primary key, add column cod_ibs_cbs_nfe integer not null,
    add column uf_destino varchar(2), add column tipo varchar(1), add column id_sub_tipo integer;
create table cal_ibs_cbs_nfce (like cal_ibs_cbs);
alter table cal_ibs_cbs_nfce drop column cod_calc_ibs_cbs, drop column desc_calc_ibs_cbs,
    add column id_ibs_cbs_nfce bigint primary key, add column cod_ibs_cbs_nfce integer not null,
    add column tipo_documento varchar(2);

-- == end of catalog bridge block ==

-- == SPED 0200 sends (MivaNia Sped0200SendRequestService) ==
-- Units of measure (0190, the product's unid_inv) and a product's other selling units with their
-- factor (0220); stock per branch (qtde_estoque); suppliers linked to products (0150 participants).
-- est_produto_mult_unid and est_fornecedor carry the columns fiscal entry's SQL names too.
create table if not exists cad_unidade (
    id_unidade  integer primary key,
    cod_unidade integer not null,
    cod_filial  integer not null,
    sigla       varchar(6) not null,
    descricao   varchar(60)
);
create table if not exists est_produto_mult_unid (
    id_produto integer not null,
    cod_filial integer not null,
    cod_barra  varchar(20),
    id_unidade integer,
    fator      numeric(15,4)
);
create table if not exists est_estoque (
    id_estoque integer primary key,
    id_produto integer not null,
    cod_filial integer not null,
    quantidade numeric(15,4)
);
create table if not exists cad_pessoa (
    id_pessoa     bigint primary key,
    nome          varchar(60),
    cnpj_cpf      varchar(18),
    insc_estadual varchar(20),
    cod_municipio varchar(7),
    sit           varchar(1) default 'A'
);
create table if not exists est_fornecedor (
    id_estfornecedor  integer primary key,
    cod_estfornecedor integer,
    id_produto        integer not null,
    cod_filial        integer not null,
    id_pessoa         bigint not null,
    valor_unitario    numeric(15,4),
    data              date,
    ultima_compra     date,
    quantidade        numeric(15,4),
    origem_mxf_fiscal varchar(30),
    nota_fiscal       varchar(20)
);
-- == end of SPED 0200 block ==

-- == Fiscal documents: C100/C170 sends (MivaNia FiscalDocumentSendService) ==
-- Entry notes and their items, only the columns the send reads. Written as add-column-if-not-exists
-- so the fiscal entry block (which inserts many more columns) may stand before or after this one.
create table if not exists mv_nota_entrada (id_nota_ent bigint primary key);
alter table mv_nota_entrada
    add column if not exists cod_filial integer,
    add column if not exists numero integer,
    add column if not exists modelo varchar(2),
    add column if not exists serie varchar(3),
    add column if not exists data_emissao date,
    add column if not exists chave varchar(44),
    add column if not exists total_nota numeric(15,2),
    add column if not exists sit varchar(1) default 'A',
    add column if not exists situacao_documento varchar(2),
    add column if not exists id_pessoa integer;
create table if not exists mv_nota_entrada_itens (id_item bigint primary key);
alter table mv_nota_entrada_itens
    add column if not exists id_nota_ent bigint,
    add column if not exists item integer,
    add column if not exists cod_item varchar(60),
    add column if not exists desc_item varchar(120),
    add column if not exists cfop varchar(4),
    add column if not exists quantidade numeric(15,4),
    add column if not exists total numeric(15,2),
    add column if not exists cst_icms varchar(3),
    add column if not exists p_compra numeric(15,4),
    add column if not exists p_custo numeric(15,4);
-- == end of fiscal documents block ==

-- == Fiscal entry (MivaNia FiscalEntryService): NF-e entries launched into Gestores ==
-- The launch writes the entry header, items, installments, payables, cost allocations, stock
-- movements, rentability spread and losses; validation reads prices, supplier links, operations,
-- accounts and rentability targets. Columns as the SQL names them, typed as it binds them.
-- mv_nota_entrada(_itens) may already stand (fiscal documents block): columns are added if missing,
-- and numero / item become text, as the launch writes them.
create table if not exists est_produto_preco (
    id_produto        integer not null,
    cod_filial        integer not null,
    preco_compra      numeric(15,4),
    preco_venda       numeric(15,4),
    preco_custo       numeric(15,4),
    preco_custo_medio numeric(15,4),
    custo_contabil    numeric(15,4),
    primary key (id_produto, cod_filial)
);
create table if not exists est_rentabilidade (
    cod_filial integer not null,
    id_produto integer not null,
    id_pro     integer not null,
    percentual numeric(7,4)
);
create table if not exists cad_motivo (
    id_motivo integer primary key,
    id_local  integer
);
create table if not exists fis_tipo_operacao (
    id_operacao               integer primary key,
    cod_filial                integer not null,
    cod_operacao              integer not null,
    desc_operacao             varchar(120),
    tipo                      varchar(1),
    movimenta_estoque         varchar(1),
    gera_faturamento          varchar(1),
    compra_gera_pagar_receber varchar(1),
    sem_pagamento             varchar(1),
    tipo_documento            varchar(2),
    id_local                  integer,
    id_pl_conta               integer,
    id_custo                  integer,
    sit                       varchar(1) default 'A'
);
create table if not exists fis_tipo_operacao_conta (
    cod_filial     integer not null,
    id_operacao    integer not null,
    cfop           varchar(5),
    id_pl_contabil integer
);
create table if not exists ciap_plano_conta (
    id_pl_contabil integer primary key,
    cod_filial     integer not null,
    cod_cta        varchar(20),
    nome_cta       varchar(120),
    sit            varchar(1) default 'A',
    data_ex        timestamp
);
create table if not exists ctp_documento (
    id_pagar integer primary key,
    cod_filial integer,
    cod_pagar integer,
    id_pessoa integer,
    id_portador integer,
    id_documento integer,
    id_pl_conta integer,
    id_nota_ent integer,
    id_ent_fat integer,
    data_emissao date,
    data_vencimento date,
    data_prorrogacao date,
    parcela integer,
    nr_documento varchar(120),
    nota_fiscal varchar(120),
    valor_original numeric(15,4),
    valor_pago numeric(15,4),
    valor_pagar numeric(15,4),
    ch_desconto varchar(2),
    tipo_desconto numeric(15,4),
    desconto numeric(15,4),
    ch_multa varchar(2),
    tipo_multa numeric(15,4),
    multa numeric(15,4),
    ch_juros varchar(2),
    tipo_juros numeric(15,4),
    juros numeric(15,4),
    historico varchar(120),
    sit_doc numeric(15,4),
    situacao numeric(15,4),
    data_in date,
    hora_in time(0),
    use_in varchar(30),
    sistema varchar(2),
    sit varchar(2),
    ok varchar(2)
);
create table if not exists ctp_custo_rateio (
    id_custo_rateio integer primary key,
    cod_filial integer,
    id_pagar integer,
    valor numeric(15,4),
    percentual numeric(15,4),
    id_custo integer,
    id_pl_conta integer
);
create table if not exists mv_nota_entrada_rateio_custo (
    id_ent_rat integer primary key,
    cod_filial integer,
    id_custo integer,
    valor numeric(15,4),
    percentual numeric(15,4),
    id_nota_ent integer,
    id_pl_conta integer,
    tipo varchar(2)
);
create table if not exists mv_nota_entrada (id_nota_ent bigint primary key);
alter table mv_nota_entrada
    add column if not exists cod_filial integer, add column if not exists id_operacao integer, add column if not exists cod_nota_ent integer, add column if not exists numero varchar(120),
    add column if not exists modelo varchar(120), add column if not exists serie varchar(120), add column if not exists data_emissao date, add column if not exists data_lancamento date,
    add column if not exists conf_icms_base numeric(15,4), add column if not exists conf_icms_valor numeric(15,4), add column if not exists conf_st_base numeric(15,4), add column if not exists conf_st_valor numeric(15,4),
    add column if not exists conf_st_fcp numeric(15,4), add column if not exists conf_frete numeric(15,4), add column if not exists conf_seguro numeric(15,4), add column if not exists conf_outras_despesas numeric(15,4),
    add column if not exists conf_ipi numeric(15,4), add column if not exists conf_desconto numeric(15,4), add column if not exists conf_total_prod numeric(15,4), add column if not exists conf_total_nota numeric(15,4),
    add column if not exists cfop varchar(120), add column if not exists chave varchar(120), add column if not exists icms_base numeric(15,4), add column if not exists icms_valor numeric(15,4),
    add column if not exists st_base numeric(15,4), add column if not exists st_valor numeric(15,4), add column if not exists frete numeric(15,4), add column if not exists seguro numeric(15,4),
    add column if not exists outras_despesas numeric(15,4), add column if not exists ipi numeric(15,4), add column if not exists desconto numeric(15,4), add column if not exists total_prod numeric(15,4),
    add column if not exists total_nota numeric(15,4), add column if not exists pis_base numeric(15,4), add column if not exists pis_valor numeric(15,4), add column if not exists cofins_base numeric(15,4),
    add column if not exists cofins_valor numeric(15,4), add column if not exists vfcp numeric(15,4), add column if not exists vfcpst numeric(15,4), add column if not exists vfcpstret numeric(15,4),
    add column if not exists data_in date, add column if not exists hora_in time(0), add column if not exists use_in varchar(30), add column if not exists sistema varchar(2),
    add column if not exists sit varchar(2), add column if not exists id_pessoa integer, add column if not exists situacao_documento varchar(2), add column if not exists tipo_documento varchar(120),
    add column if not exists pis_cofins_base numeric(15,4), add column if not exists pis_aliq numeric(15,4), add column if not exists cofins_aliq numeric(15,4), add column if not exists icms_aliq numeric(15,4),
    add column if not exists id_local integer, add column if not exists valor_faturar numeric(15,4), add column if not exists vencimento date, add column if not exists tipo_doc integer,
    add column if not exists id_portador integer, add column if not exists id_conta integer, add column if not exists id_pl_contabil integer, add column if not exists historico varchar(120),
    add column if not exists fatura varchar(120), add column if not exists parcelas integer, add column if not exists ch_desconto varchar(2), add column if not exists tipo_desconto numeric(15,4),
    add column if not exists fat_desconto numeric(15,4), add column if not exists ch_multa varchar(2), add column if not exists tipo_multa numeric(15,4), add column if not exists fat_multa numeric(15,4),
    add column if not exists ch_juros varchar(2), add column if not exists tipo_juros numeric(15,4), add column if not exists fat_juros numeric(15,4), add column if not exists cf varchar(2),
    add column if not exists ok varchar(2), add column if not exists id_condicao numeric(15,4), add column if not exists abater_icms_desonerado varchar(120);
create table if not exists mv_nota_entrada_itens (id_item bigint primary key);
alter table mv_nota_entrada_itens
    add column if not exists id_unidade integer, add column if not exists id_nota_ent integer, add column if not exists id_produto integer, add column if not exists cod_item integer,
    add column if not exists desc_item varchar(120), add column if not exists fracao numeric(15,4), add column if not exists fracao_tipo varchar(120), add column if not exists cst_icms varchar(120),
    add column if not exists cst_ipi varchar(120), add column if not exists cst_pis_cofins varchar(120), add column if not exists item varchar(120), add column if not exists cfop varchar(120),
    add column if not exists quantidade numeric(15,4), add column if not exists valor_unitario numeric(15,4), add column if not exists subtotal numeric(15,4), add column if not exists desconto_perc numeric(15,4),
    add column if not exists desconto numeric(15,4), add column if not exists total numeric(15,4), add column if not exists icms_aliquota numeric(15,4), add column if not exists icms_reducao numeric(15,4),
    add column if not exists icms_base numeric(15,4), add column if not exists icms_valor numeric(15,4), add column if not exists st_aliquota numeric(15,4), add column if not exists st_mva numeric(15,4),
    add column if not exists st_base numeric(15,4), add column if not exists st_valor numeric(15,4), add column if not exists st_tot_produtos numeric(15,4), add column if not exists icms_isento numeric(15,4),
    add column if not exists icms_outras numeric(15,4), add column if not exists ipi_aliquota numeric(15,4), add column if not exists ipi_base numeric(15,4), add column if not exists ipi_valor numeric(15,4),
    add column if not exists pis_aliquota numeric(15,4), add column if not exists cofins_aliquota numeric(15,4), add column if not exists pis_cofins_base numeric(15,4), add column if not exists pis_valor numeric(15,4),
    add column if not exists cofins_valor numeric(15,4), add column if not exists frete numeric(15,4), add column if not exists seguro numeric(15,4), add column if not exists outras_despesas numeric(15,4),
    add column if not exists cod_filial integer, add column if not exists pis_cofins_tipo_credito varchar(120), add column if not exists ncm varchar(120), add column if not exists idx numeric(15,4),
    add column if not exists qtde_rentabilidade numeric(15,4), add column if not exists usa_calc_preco numeric(15,4), add column if not exists id_local integer, add column if not exists ok varchar(2),
    add column if not exists codfornecedoritem varchar(120), add column if not exists cest varchar(120), add column if not exists icms_desonerado numeric(15,4), add column if not exists p_custo numeric(15,4),
    add column if not exists p_compra numeric(15,4), add column if not exists p_venda numeric(15,4), add column if not exists p_medio numeric(15,4), add column if not exists p_contabil numeric(15,4),
    add column if not exists quant_conv numeric(15,4), add column if not exists id_unidade_st integer, add column if not exists vl_unit_conv numeric(15,4), add column if not exists vl_unit_icms_op_conv numeric(15,4),
    add column if not exists vl_unit_bc_icms_st_conv numeric(15,4), add column if not exists vl_unit_icms_st_conv numeric(15,4), add column if not exists vl_unit_fcp_st_conv numeric(15,4), add column if not exists fat_cod_barra varchar(120),
    add column if not exists indtot varchar(120), add column if not exists extra_desconto numeric(15,4), add column if not exists extra_despesa numeric(15,4), add column if not exists valor_perda numeric(15,4),
    add column if not exists quantidade_perda numeric(15,4), add column if not exists percentual_quebra_perda numeric(15,4), add column if not exists vbcfcpst numeric(15,4), add column if not exists pfcpst numeric(15,4),
    add column if not exists vfcpst numeric(15,4), add column if not exists vbcfcp numeric(15,4), add column if not exists pfcp numeric(15,4), add column if not exists vfcp numeric(15,4),
    add column if not exists vfcpstret numeric(15,4), add column if not exists vbcstret numeric(15,4), add column if not exists vicmsstret numeric(15,4), add column if not exists vbcfcpstret numeric(15,4),
    add column if not exists pfcpstret numeric(15,4), add column if not exists pst numeric(15,4), add column if not exists vicmssubstituto numeric(15,4), add column if not exists pcredsn numeric(15,4),
    add column if not exists vcredicmssn numeric(15,4), add column if not exists cod_resp_ret varchar(120), add column if not exists tipo_obr varchar(120), add column if not exists cod_aj varchar(120),
    add column if not exists vl_bc_icms numeric(15,4), add column if not exists aliq_icms numeric(15,4), add column if not exists vl_icms numeric(15,4), add column if not exists vl_outros numeric(15,4),
    add column if not exists dif_valor_operacao numeric(15,4), add column if not exists dif_icms_aliq_inter numeric(15,4), add column if not exists dif_icms_aliq numeric(15,4), add column if not exists dif_icms_aliq_fcp numeric(15,4),
    add column if not exists dif_icms_valor numeric(15,4), add column if not exists pdif numeric(15,4), add column if not exists vicmsdif numeric(15,4), add column if not exists vicmsop numeric(15,4),
    add column if not exists qbcmono numeric(15,4), add column if not exists adremicms numeric(15,4), add column if not exists vicmsmono numeric(15,4), add column if not exists qbcmonoreten numeric(15,4),
    add column if not exists adremicmsreten numeric(15,4), add column if not exists vicmsmonoreten numeric(15,4), add column if not exists predadrem numeric(15,4), add column if not exists qbcmonodif numeric(15,4),
    add column if not exists adremicmsdif numeric(15,4), add column if not exists vicmsmonodif numeric(15,4), add column if not exists qbcmonoret numeric(15,4), add column if not exists adremicmsret numeric(15,4),
    add column if not exists vicmsmonoret numeric(15,4), add column if not exists motredadrem varchar(120), add column if not exists ibs_cbs_cst varchar(120), add column if not exists cclasstrib varchar(120),
    add column if not exists ibs_vbc numeric(15,4), add column if not exists ibs_uf_pibsuf numeric(15,4), add column if not exists ibs_uf_vibsuf numeric(15,4), add column if not exists ibs_uf_pdif numeric(15,4),
    add column if not exists ibs_uf_vdif numeric(15,4), add column if not exists ibs_uf_vdevtrib numeric(15,4), add column if not exists ibs_uf_predaliq numeric(15,4), add column if not exists ibs_uf_paliqefet numeric(15,4),
    add column if not exists ibs_mun_pibsmun numeric(15,4), add column if not exists ibs_mun_vibsmun numeric(15,4), add column if not exists ibs_mun_pdif numeric(15,4), add column if not exists ibs_mun_vdif numeric(15,4),
    add column if not exists ibs_mun_vdevtrib numeric(15,4), add column if not exists ibs_mun_predaliq numeric(15,4), add column if not exists ibs_mun_paliqefet numeric(15,4), add column if not exists cbs_pcbs numeric(15,4),
    add column if not exists cbs_vcbs numeric(15,4), add column if not exists cbs_pdif numeric(15,4), add column if not exists cbs_vdif numeric(15,4), add column if not exists cbs_vdevtrib numeric(15,4),
    add column if not exists cbs_predaliq numeric(15,4), add column if not exists cbs_paliqefet numeric(15,4), add column if not exists ibscbsmono_qbcmono numeric(15,4), add column if not exists ibscbsmono_adremibs numeric(15,4),
    add column if not exists ibscbsmono_adremcbs numeric(15,4), add column if not exists ibscbsmono_vibsmono numeric(15,4), add column if not exists ibscbsmono_vcbsmono numeric(15,4);
create table if not exists import_produto (
    id_imp_prod integer primary key,
    cod_imp_prod integer,
    cod_filial integer,
    id_pessoa bigint,
    id_produto integer,
    codfornecedor varchar(120),
    sistema varchar(2),
    sit varchar(2),
    data_in date,
    hora_in time(0),
    use_in varchar(30),
    fracao numeric(15,4),
    tipo_fracao varchar(120),
    data_ex timestamp,
    hora_ex time(0),
    use_ex varchar(30),
    data_al date,
    hora_al time(0),
    use_al varchar(30)
);
create table if not exists mv_nota_entrada_faturamento (
    id_ent_fat integer primary key,
    id_nota_ent integer,
    documento varchar(120),
    parcela integer,
    data_vencimento date,
    historico varchar(120),
    valor numeric(15,4),
    cod_filial integer,
    tipo varchar(2)
);
create table if not exists mv_nota_entrada_rentabilidade (
    id_itn_rent integer primary key,
    cod_filial integer,
    id_nota_ent integer,
    id_item integer,
    id_produto integer,
    percentual numeric(15,4),
    quantidade numeric(15,4)
);
create table if not exists mv_perda (
    id_perda integer primary key,
    cod_perda integer,
    cod_filial integer,
    id_nota_ent integer,
    id_motivo integer,
    id_setor integer,
    data date,
    data_in date,
    use_in varchar(30)
);
create table if not exists mv_perda_item (
    id_perda_item integer primary key,
    cod_perda_item integer,
    id_perda integer,
    cod_filial integer,
    id_produto integer,
    id_item integer,
    quantidade numeric(15,4),
    valor numeric(15,4)
);
create table if not exists est_movimentacao_transferencia (
    id_mv_trans integer primary key,
    cod_mv_trans integer,
    cod_filial integer,
    id_produto integer,
    id_local_origem integer,
    id_local_destino integer,
    quantidade numeric(15,4),
    data date,
    id_nota_ent integer,
    use_in varchar(30)
);
create table if not exists est_movimentacao (
    id integer primary key,
    cod_filial integer,
    id_produto integer,
    id_local integer,
    tipo varchar(2),
    quantidade numeric(15,4),
    valor_unitario numeric(15,4),
    data date,
    id_nota_ent integer,
    id_item integer,
    data_in date,
    use_in varchar(30)
);
alter table mv_nota_entrada alter column numero type varchar(20) using numero::text;
alter table mv_nota_entrada_itens alter column item type varchar(3) using item::text;
-- == end of fiscal entry block ==

-- == Products: ICMS detail upkeep of tax normalization (MivaNia ProductTaxNormalizationService .2/.Icms) ==
-- Retail terminal (ECF/NFC-e) rows of an ICMS rule, keyed by ST flag, origin UF, CFOP, CST and CSOSN;
-- the cBenef catalog; the change stamps the description refresh writes.
create table if not exists calc_icms_ecf (
    id_calc_ecf    bigint primary key,
    cod_calc_ecf   integer not null,
    id_calc_icms   bigint not null,
    cod_filial     integer not null,
    st             varchar(1),
    uf_origem      varchar(2),
    cfop           varchar(4),
    cst            varchar(3),
    csosn          varchar(3),
    aliq_icms      numeric(7,4),
    aliq_reducao   numeric(7,4),
    pfcp           numeric(7,4),
    cbenef         varchar(10),
    sit            varchar(1) default 'A',
    data_in        date,
    hora_in        time(0),
    use_in         varchar(30)
);
create table if not exists fis_codigo_beneficio (
    id_beneficio  bigint primary key,
    cod_beneficio integer not null,
    cod_filial    integer,
    cbenef        varchar(10) not null,
    uf            varchar(2),
    sit           varchar(1) default 'A',
    data_in       date,
    hora_in       time(0),
    use_in        varchar(30)
);
alter table cal_icms
    add column if not exists data_al date,
    add column if not exists hora_al time(0),
    add column if not exists use_al varchar(30);
-- ProductImageService: a product's photos (the first one is shown).
create table if not exists est_produto_foto (
    id_foto    bigint primary key,
    cod_foto   integer not null,
    cod_filial integer not null,
    id_produto integer not null,
    foto       bytea,
    sit        varchar(1) default 'A'
);
-- ProductMonitorService: the group > subgroup > department > section tree that products/filters
-- lists (each narrowed by its parent) and the product list filters by.
create table if not exists est_grupo (
    id_grupo     integer primary key,
    cod_filial   integer not null,
    desc_grupo   varchar(60),
    data_ex      timestamp
);
create table if not exists est_subgrupo (
    id_subgrupo   integer primary key,
    cod_filial    integer not null,
    id_grupo      integer,
    desc_subgrupo varchar(60),
    data_ex       timestamp
);
create table if not exists est_departamento (
    id_departamento   integer primary key,
    cod_filial        integer not null,
    id_subgrupo       integer,
    desc_departamento varchar(60),
    data_ex           timestamp
);
create table if not exists est_secao (
    id_secao        integer primary key,
    cod_filial      integer not null,
    id_departamento integer,
    desc_secao      varchar(60),
    data_ex         timestamp
);
alter table est_produto
    add column if not exists id_grupo integer,
    add column if not exists id_subgrupo integer,
    add column if not exists id_departamento integer,
    add column if not exists id_secao integer;
-- == end of products block ==
